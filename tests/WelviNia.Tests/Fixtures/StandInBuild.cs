namespace WelviNia.Tests.Fixtures;

/// <summary>Where the built stand-ins lie: stubs/&lt;folder&gt;/bin/&lt;configuration&gt;/net10.0 below WelviNia.sln.</summary>
static class StandInBuild
{
	public static string Dll(string folder, string name)
	{
		var root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "WelviNia.sln")))
			root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))
				?? throw new InvalidOperationException("WelviNia.sln not found above " + AppContext.BaseDirectory);
#if DEBUG
		const string configuration = "Debug";
#else
		const string configuration = "Release";
#endif
		return Path.Combine(root, "stubs", folder, "bin", configuration, "net10.0", name + ".dll");
	}
}
