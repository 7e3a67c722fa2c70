/*
 * Lists the registration states that the converters map to text. Unknown comes first, so
 * default(RegistrationStatus) is Unknown.
 */
namespace WelviNia.ClientConfig.Model
{
    public enum RegistrationStatus
    {
        Unknown,
        Loading,
        Unregistered,
        InProgress,
        Registered,
        Cancelled,
        Error,
        Updating,
        UpdateCancelled,
        UpdateError,
        Removing,
        NtServiceOffline
    }
}
