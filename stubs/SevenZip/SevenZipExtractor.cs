// Stand-in for SevenZipSharp's SevenZipExtractor (namespace SevenZip, over the native 7z.dll), which no package
// serves for this platform: the members JobBusiness calls to unpack backups, doing the work with Debian's `7zz`.
// An empty password means none; a wrong password or a damaged archive throws.
using System.Collections.ObjectModel;

namespace SevenZip;

internal struct ArchiveFileInfo
{
	public string FileName { get; init; }
}

internal sealed class SevenZipExtractor : IDisposable
{
	private readonly string _archive;
	private readonly string[] _password;
	private ReadOnlyCollection<ArchiveFileInfo>? _files;

	public SevenZipExtractor(string archiveFullName) : this(archiveFullName, "") { }

	public SevenZipExtractor(string archiveFullName, string password)
	{
		_archive = Path.GetFullPath(archiveFullName);
		_password = SevenZipTool.Password(password);
	}

	// The entries in archive order, read from the technical listing ("Path = " starts each entry after the
	// "----------" line; the one before it is the archive itself).
	public ReadOnlyCollection<ArchiveFileInfo> ArchiveFileData => _files ??=
		SevenZipTool.Run(null, ["l", "-slt", .. _password, "--", _archive])
			.SkipWhile(line => line != "----------")
			.Where(line => line.StartsWith("Path = "))
			.Select(line => new ArchiveFileInfo { FileName = line["Path = ".Length..] })
			.ToList().AsReadOnly();

	public void ExtractArchive(string directory) =>
		SevenZipTool.Run(null, ["x", "-y", "-bso0", "-bsp0", "-o" + Path.GetFullPath(directory), .. _password, "--", _archive]);

	public void ExtractFile(string fileName, Stream stream)
	{
		if (!ArchiveFileData.Any(f => f.FileName == fileName))
			throw new ArgumentOutOfRangeException(nameof(fileName), $"'{fileName}' is not in the archive {_archive}.");
		SevenZipTool.Run(null, ["e", "-so", "-bsp0", .. _password, "--", _archive, fileName], output: stream);
	}

	public void Dispose() { }
}
