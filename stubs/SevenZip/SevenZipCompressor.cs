// Stand-in for SevenZipSharp (namespace SevenZip, over the native 7z.dll), which no package serves for this
// platform: the members JobBusiness calls to pack backups, doing the work with `7zz` from Debian's 7zip package.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace SevenZip;

// The values are 7-Zip's -mx levels.
internal enum CompressionLevel { None = 0, Low = 3, Normal = 5, Ultra = 9 }

internal enum OutArchiveFormat { SevenZip, Zip }

internal class ProgressEventArgs(byte percentDone) : EventArgs
{
	public byte PercentDone { get; } = percentDone;
}

internal sealed class FileNameEventArgs(byte percentDone) : ProgressEventArgs(percentDone);

internal sealed class SevenZipCompressor
{
	private static readonly Regex Progress = new(@"^\s*(\d+)%");

	public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;
	public OutArchiveFormat ArchiveFormat { get; set; } = OutArchiveFormat.SevenZip;
	public event EventHandler<ProgressEventArgs> Compressing;
	public event EventHandler<FileNameEventArgs> FileCompressionStarted;

	// 7zz is found on the PATH; there is no library to load.
	public static void SetLibraryPath(string libraryPath) { }

	public void CompressFiles(string archiveName, params string[] fileFullNames) =>
		CompressFilesEncrypted(archiveName, "", fileFullNames);

	// Each file is stored under its bare name.
	public void CompressFilesEncrypted(string archiveName, string password, params string[] fileFullNames) =>
		Compress(archiveName, password, null, [], fileFullNames);

	// Entries are named relative to the directory.
	public void CompressDirectory(string directory, string archiveName, string password, string searchPattern, bool recursion) =>
		Compress(archiveName, password, directory, recursion ? ["-r"] : [], [searchPattern]);

	// -bb1 lists each file as "+ name" when 7zz starts on it; -bsp1 gives progress as "NN% ...".
	private void Compress(string archiveName, string password, string? workDir, string[] switches, string[] sources)
	{
		archiveName = Path.GetFullPath(archiveName);
		File.Delete(archiveName); // a new archive, never an update of an older one
		byte done = 0;
		SevenZipTool.Run(workDir, ["a", ArchiveFormat == OutArchiveFormat.Zip ? "-tzip" : "-t7z", "-mx" + (int)CompressionLevel,
			"-bb1", "-bsp1", "-y", .. switches, .. SevenZipTool.Password(password), "--", archiveName, .. sources], line =>
		{
			if (line.StartsWith("+ "))
				FileCompressionStarted?.Invoke(this, new FileNameEventArgs(done));
			else if (Progress.Match(line) is { Success: true } m && byte.Parse(m.Groups[1].Value) != done)
				Compressing?.Invoke(this, new ProgressEventArgs(done = byte.Parse(m.Groups[1].Value)));
		});
	}
}

internal static class SevenZipTool
{
	// 7zz asks on standard input for a password when -p has no value, so an empty password gives no switch.
	internal static string[] Password(string? password) => string.IsNullOrEmpty(password) ? [] : ["-p" + password];

	// Runs 7zz; its standard output goes to output if given, else it is split into lines (progress updates
	// end with backspaces), each handed to onLine and returned. A non-zero exit code throws with 7zz's errors.
	internal static List<string> Run(string? workDir, string[] args, Action<string>? onLine = null, Stream? output = null)
	{
		var start = new ProcessStartInfo("7zz", args)
		{
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir ?? ""
		};
		using var process = Process.Start(start)!;
		process.StandardInput.Close();
		var errors = process.StandardError.ReadToEndAsync();
		var lines = new List<string>();
		if (output != null)
			process.StandardOutput.BaseStream.CopyTo(output);
		else
		{
			var line = new StringBuilder();
			for (int c; (c = process.StandardOutput.Read()) >= 0 || line.Length > 0;)
			{
				if (c >= 0 && c != '\b' && c != '\r' && c != '\n') { line.Append((char)c); continue; }
				if (!string.IsNullOrWhiteSpace(line.ToString()))
				{
					lines.Add(line.ToString());
					onLine?.Invoke(line.ToString());
				}
				line.Clear();
				if (c < 0) break;
			}
		}
		process.WaitForExit();
		if (process.ExitCode != 0)
			throw new IOException($"7zz {args[0]} failed (exit code {process.ExitCode}): {errors.Result.Trim()}");
		return lines;
	}
}
