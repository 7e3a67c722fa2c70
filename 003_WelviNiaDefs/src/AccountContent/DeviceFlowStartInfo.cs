/*
 * Result of starting a device flow: success flag, user code, verification URL, expiry and error
 * text, with strings defaulting to empty.
 */
namespace WelviNia.Defs.AccountContent;

public class DeviceFlowStartInfo
{
    public bool   Success         { get; set; }
    public string UserCode        { get; set; } = string.Empty;
    public string VerificationUrl { get; set; } = string.Empty;
    public int    ExpiresIn       { get; set; }
    public string Error           { get; set; } = string.Empty;
}
