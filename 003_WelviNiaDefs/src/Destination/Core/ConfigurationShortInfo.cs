namespace WelviNia.Destination.Core;

/// <summary>
/// What a destination change notification carries.
/// </summary>
public interface IConfigurationShortInfo
{
}

public class ConfigurationShortInfo : IConfigurationShortInfo
{
    public long Id { get; set; }
    public short DestinationType { get; set; }
    public string Name { get; set; }
}
