namespace WelviNia.Provider.Business
{
    /// <summary>
    /// Names of the Windows service and its files, and the settings folder.
    /// </summary>
    public static class EnvironmentInfoBase
    {
        /// <summary>Overrides the settings folder when set (tests point it at a temporary folder).</summary>
        public const string SettingsPathVariable = "WELVINIA_SETTINGS";

        public static string NtServiceName => "WelviNiaService";
        public static string NtServiceDisplayedName => "WelviNia Backup Agent";
        public static string NtServiceDescription => "Backs up SQL Server databases for " + ProductInfo.ServiceName + ".";
        public static string NtServiceFileName => "WelviNia.Service.exe";
        /// <summary>The file whose version is the product version.</summary>
        public static string MainApplicationFileName => "WelviNia.Service.dll";

        /// <summary>
        /// One folder for the settings and the Db folder: the common application data folder of the
        /// product (the token file lives there too), or the folder named by WELVINIA_SETTINGS.
        /// </summary>
        public static string GetSettingsPath()
        {
            var path = Environment.GetEnvironmentVariable(SettingsPathVariable);
            return string.IsNullOrEmpty(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductInfo.ProductName)
                : path;
        }
    }
}
