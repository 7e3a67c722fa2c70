/*
 * Fixes EnumToBoolConverter to RegistrationStatus, giving a closed type that XAML can create.
 */
using WelviNia.ClientConfig.Model;

namespace WelviNia.ClientConfig.Controls
{
    public class RegistrationStatusToBoolConverter : EnumToBoolConverter<RegistrationStatus>
    {
    }
}
