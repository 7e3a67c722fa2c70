// Stand-in for System.Diagnostics.EventLog (the Windows event log), which throws PlatformNotSupportedException
// off Windows. Compiled only when not building on Windows. Sources are kept for the life of the process (an
// unknown one writes to Application, as Windows does); each entry is one line on standard error with the
// time, the log name and the source.
using System.Collections.Concurrent;

namespace System.Diagnostics;

internal static class EventLog
{
	private static readonly ConcurrentDictionary<string, string> Sources = new();

	public static bool SourceExists(string source) => Sources.ContainsKey(source);

	public static void CreateEventSource(string source, string logName) => Sources.TryAdd(source, logName);

	public static void WriteEntry(string source, string message)
	{
		Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Sources.GetValueOrDefault(source, "Application")}] {source}: {message?.ReplaceLineEndings(" | ")}");
	}
}
