/*
 * Device flow status, starting with Status "idle" and an empty Message.
 */
namespace WelviNia.Defs.AccountContent;

public class DeviceFlowStatusInfo
{
    public bool   Registered { get; set; }
    public string Status     { get; set; } = "idle";
    public string Message    { get; set; } = string.Empty;
}
