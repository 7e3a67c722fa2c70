namespace WelviNia.Defs.Messasges.Data.Destination;

/// <summary>
/// A [Destination] row. DestinationType: 1 folder (local or UNC), 2 FTP, 3 WelviNia storage over FTP;
/// DestinationSettings is the TestFtp JSON.
/// </summary>
public class DestinationDataInfo
{
    public int DestinationId { get; set; }
    public string DestinationName { get; set; }
    public string DestinationSettings { get; set; }
    public short DestinationType { get; set; }
}

public class DestinationShortDataInfo
{
    public int DestinationId { get; set; }
    public string DestinationName { get; set; }
}
