using System;
using System.Text.Json;
using System.Threading;
using WelviNia.Service.Context;
using WelviNia.Service.Handling;
using WelviNia.Service.Job;
using WelviNia.Service.Scheduler;
using WelviNia.Web.Client;

namespace WelviNia.Service.Connection
{
    /// <summary>
    /// Collects the licence from the API: at start, on each SetLicense message, and hourly on one
    /// background thread per process, so constructing it again starts nothing new.
    /// </summary>
    public class ConnectionCollector
    {
        private static int _collecting;
        private readonly ServiceContext _serviceContext;

        /// <summary>
        /// The release channel for the update check; the API's default channel is "stable".
        /// </summary>
        public static string UpdateChannel { get; private set; } = "stable";

        public ConnectionCollector(ServiceContext serviceContext)
        {
            _serviceContext = serviceContext;
            if (Interlocked.Exchange(ref _collecting, 1) == 0)
                new Thread(Collect) { IsBackground = true, Name = nameof(ConnectionCollector) }.Start();
        }

        private void Collect()
        {
            while (true)
            {
                Thread.Sleep(TimeSpan.FromHours(1));
                try
                {
                    if (_serviceContext.ComputerInfo?.ClientKey != null)
                        SetLicense();
                }
                catch (Exception ex)
                {
                    Exceptions.WriteErrorToEventLog("ConnectionCollector.SetLicense: " + ex.Message);
                }
            }
        }

        public void SetLicense() => SetLicense(_serviceContext.ComputerInfo?.ClientKey);

        /// <summary>
        /// A refused or failed call leaves the licence not granted and rethrows.
        /// </summary>
        public static void SetLicense(string clientKey)
        {
            string status = null, planId = null;
            try
            {
                using var api = ApiClientFactory.Create();
                JsonElement license = api.GetLicenseAsync(clientKey).GetAwaiter().GetResult();
                status = Read(license, "status");
                planId = Read(license, "planId");
                UpdateChannel = Read(license, "updateChannel") ?? "stable";
            }
            finally
            {
                JobActions.License = status;
                BackupJobs.License = status;
                JobBusiness.LicensePlanId = planId;
            }
        }

        private static string Read(JsonElement license, string name) =>
            license.ValueKind == JsonValueKind.Object && license.TryGetProperty(name, out var value)
                ? value.ToString() : null;
    }
}
