namespace WelviNia.Defs.Model;

/// <summary>
/// The product version (major, minor, build) as the service reports it over the pipe.
/// </summary>
public class ProductVersion
{
    public int MajorVersion { get; set; }
    public int MinorVersion { get; set; }
    public int PatchVersion { get; set; }

    public override string ToString() => $"{MajorVersion}.{MinorVersion}.{PatchVersion}";
}
