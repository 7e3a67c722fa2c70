using WelviNia.Provider.Business;
using Xunit;

namespace WelviNia.Tests;

/// <summary>
/// The settings folder is process-wide, so every test that uses it joins this collection; the folder is a fresh
/// temporary one, set once before the first of them runs.
/// </summary>
[CollectionDefinition("SettingsFolder")]
public class SettingsFolderCollection : ICollectionFixture<SettingsFolder> { }

public class SettingsFolder : IDisposable
{
	readonly string path = Path.Combine(Path.GetTempPath(), "welvinia-tests-" + Guid.NewGuid().ToString("N"));

	public SettingsFolder()
	{
		Directory.CreateDirectory(path);
		Environment.SetEnvironmentVariable(EnvironmentInfoBase.SettingsPathVariable, path);
	}

	public void Dispose() => Directory.Delete(path, true);
}
