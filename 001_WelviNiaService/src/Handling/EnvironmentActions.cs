/*
 * Handles agent service requests for the agent's own environment: saving settings, deleting
 * destinations, testing a working directory, listing SQL servers and databases, and self-updating.
 * Each public handler takes an IMessage whose Data holds JSON and returns a result object for the
 * caller to send back. CheckForUpdate and PeriodicUpdateCheck share one update routine. That
 * routine stores the download URL, temp path and installed version in static fields, then
 * downloads and starts the installer on a background task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using WelviNia.Context.Data;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Defs.Messasges.Data.Common;
using WelviNia.Defs.Messasges.Data.Environment;
using WelviNia.Defs.Native;
using WelviNia.Messages.Client.Core;
using WelviNia.Service.Connection;
using WelviNia.Service.Context;
using WelviNia.Service.Job;
using WelviNia.Service.Storage;
using WelviNia.Tools;
using WelviNia.Web.Client;
using Newtonsoft.Json;
using WelviNia.Provider.Resources;

namespace WelviNia.Service.Handling
{
    /// <summary>
    /// Stateless apart from the three static fields below; every handler gets what it needs from
    /// the message, the ServiceContext or SettingsStorage.
    /// </summary>
    internal static class EnvironmentActions
    {
        /// <summary>
        /// Set by each update run just before the download starts, so a later run overwrites the
        /// value from an earlier one.
        /// </summary>
        private static string _downloadURL;
        /// <summary>
        /// Full path in the system temp folder where the installer is saved; OnDownloadComplete
        /// reads this field, not a copy, to start it.
        /// </summary>
        private static string _tempPath;
        /// <summary>
        /// Refreshed from the entry assembly on every update run, so it reflects the running build
        /// and not a cached value.
        /// </summary>
        internal static Version InstalledVersion;
        /// <summary>
        /// Sends a HEAD request with no-cache, no-store and no automatic redirects, so each 301 or
        /// 302 hop is followed by calling this method again on the Location. Other statuses,
        /// including 303 and 307, fall through to the header and URL checks.
        /// </summary>
        private static string GetFileName(string url)
        {
            string filename = string.Empty;
            using (HttpClientHandler hch = new HttpClientHandler()
                   {
                       AllowAutoRedirect = false
                   })
            using (HttpClient hc = new HttpClient(hch))
            using (HttpRequestMessage hrm = new HttpRequestMessage(HttpMethod.Head, url))
            {
                hrm.Headers.CacheControl = new CacheControlHeaderValue()
                                           {
                                               NoCache = true,
                                               NoStore = true
                                           };
                HttpResponseMessage hrs = hc.Send(hrm);
                if (hrs.StatusCode is >= HttpStatusCode.Moved and <= HttpStatusCode.Found &&
                    hrs.Headers.Location != null)
                {
                    filename = GetFileName(hrs.Headers.Location.ToString());
                    return filename;
                }

                // Content-Disposition wins when present; the quotes around its file name are
                // trimmed off.
                if (hrs.Content.Headers.ContentDisposition != null)
                {
                    filename = hrs.Content.Headers.ContentDisposition.FileName?.Trim('"') ??  string.Empty;
                }

                // Fallback is the last segment of the URL path, e.g. a LocalPath of
                // /files/setup.exe gives setup.exe; query strings are ignored because LocalPath
                // excludes them.
                if (string.IsNullOrEmpty(filename))
                {
                    Uri uri = new Uri(url);
                    filename = Path.GetFileName(uri.LocalPath);
                }

                return filename;
            }
        }

        /// <summary>
        /// Rewrites the whole settings record with only the language changed, copying every other
        /// value from the current settings; a missing IsActive is saved as false.
        /// </summary>
        public static object ChangeAgentConfiguration(IMessage message, ServiceContext context)
        {
            try
            {
                dynamic data = JsonConvert.DeserializeObject(message.Data, typeof(object));
                string lang = Convert.ToString(data.language);
                // An empty language saves nothing, yet the result still reports success.
                if (!string.IsNullOrEmpty(lang))
                {
                    ComputerInfo currentSettings = SettingsStorage.ReadSettings();
                    SettingsStorage.SaveSettings(currentSettings.AccountName,
                                                 currentSettings.AccessToken,
                                                 currentSettings.ClientId,
                                                 currentSettings.ClientKey,
                                                 currentSettings.ClientName,
                                                 currentSettings.ClientVersion,
                                                 currentSettings.IsActive ?? false,
                                                 currentSettings.WorkingDir,
                                                 lang);
                }
            }
            catch (Exception e)
            {
                Exceptions.WriteErrorToEventLog($"ChangeAgentConfiguration error: {e.Message}");
                // Failures are logged and returned in the result rather than thrown to the caller.
                return new DataActionResult { MessageType = message.MessageType, IsSuccess = false, Error = e };
            }

            return new DataActionResult
            {
                MessageType = message.MessageType,
                IsSuccess = true
            };
        }

        /// <summary>
        /// Always reports success; any exception from SetLicense propagates to the caller instead
        /// of being placed in the result.
        /// </summary>
        public static object SetLicense(IMessage message, ServiceContext context)
        {
            new ConnectionCollector(context)
                .SetLicense();

            return new DataActionResult
            {
                MessageType = message.MessageType,
                IsSuccess = true
            };
        }

        /// <summary>
        /// Has no try/catch, so a bad payload or a failed delete throws to the caller. The
        /// destination row is removed before the job-destination link, so a failure in the second
        /// step leaves the first done.
        /// </summary>
        public static object DeleteDestination(IMessage message, ServiceContext context)
        {
            dynamic obj = JsonConvert.DeserializeObject(message.Data, typeof(object));
            long destinationId = Convert.ToInt64(obj.DestinationID);
            long jobDestinationId = Convert.ToInt64(obj.JobDestinationId);
            new DestinationDatabaseHandler().DeleteDestination(destinationId);
            JobContentHandler.DeleteJobDestination(context, jobDestinationId);
            return new DataActionResult
            {
                MessageType = message.MessageType,
                IsSuccess = true
            };
        }

        private static void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // do nothing
        }

        /// <summary>
        /// Called with null arguments once the file is written; it starts the saved installer
        /// through the shell with silent, no-message-box switches and only logs a failure to start.
        /// </summary>
        private static void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo()
                              {
                                  FileName = _tempPath,
                                  Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                                  UseShellExecute = true
                              });
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog($"{ex.Message}{_tempPath} processStartInfodowloadupdateeventlog");
            }
        }

        private static Attribute GetAttribute(Assembly assembly, Type attributeType)
        {
            // Inherited attributes are not searched; when several match, only the first is
            // returned.
            object[] attributes = assembly.GetCustomAttributes(attributeType, false);
            if (attributes.Length == 0)
            {
                return null;
            }

            return attributes[0] as Attribute;
        }

        public static object CheckForUpdate(IMessage message, ServiceContext context)
        {
            DataActionResult dataActionResult = new DataActionResult()
                                                {
                                                    MessageType = message.MessageType
                                                };
            try
            {
                // Success here only means the release check ran, because any download happens
                // later on a background task.
                UpdateFromReleasesApi();
                dataActionResult.IsSuccess = true;
            }
            catch (Exception e)
            {
                Exceptions.WriteErrorToEventLog($"CheckForUpdate: {e.Message}");
                dataActionResult.Error = e;
                dataActionResult.IsSuccess = false;
            }

            return dataActionResult;
        }

        /// <summary>
        /// Same update routine as CheckForUpdate, but errors are only logged since there is no
        /// message to answer.
        /// </summary>
        public static void PeriodicUpdateCheck()
        {
            try
            {
                UpdateFromReleasesApi();
            }
            catch (Exception e)
            {
                Exceptions.WriteErrorToEventLog($"PeriodicUpdateCheck error: {e.Message}");
            }
        }

        // Reads the agent's update channel, fetches the latest release via WelviNiaApiClient,
        // and downloads+runs the installer when the active release is newer than the installed assembly.
        private static void UpdateFromReleasesApi()
        {
            InstalledVersion = Assembly.GetEntryAssembly().GetName().Version;
            string channel = ConnectionCollector.UpdateChannel;

            using WelviNiaApiClient api = ApiClientFactory.Create();
            // Blocks the calling thread until the release lookup completes.
            JsonElement? latest = api.GetLatestReleaseAsync(channel).GetAwaiter().GetResult();
            // A null result or any JSON value other than an object means no release, so the run
            // logs and stops without error.
            if (latest == null || latest.Value.ValueKind != JsonValueKind.Object)
            {
                Exceptions.WriteErrorToEventLog($"UpdateFromReleasesApi: no active release found (channel={channel})");
                return;
            }

            var release = latest.Value;
            // A missing or JSON-null property becomes an empty string, and the check below turns
            // that into a quiet return.
            string versionStr = release.TryGetProperty("version", out var v) ? (v.GetString() ?? "") : "";
            string downloadUrl = release.TryGetProperty("downloadUrl", out var d) ? (d.GetString() ?? "") : "";
            if (string.IsNullOrEmpty(versionStr) || string.IsNullOrEmpty(downloadUrl))
            {
                return;
            }

            // An unparsable version string throws here; CheckForUpdate or PeriodicUpdateCheck
            // catches and logs it.
            Version releaseVersion = new Version(versionStr);
            if (releaseVersion <= InstalledVersion)
            {
                Exceptions.WriteErrorToEventLog($"UpdateFromReleasesApi: up to date ({InstalledVersion})");
                return;
            }

            Exceptions.WriteErrorToEventLog($"UpdateFromReleasesApi: update available {InstalledVersion} -> {releaseVersion}");
            // An update is never started while jobs run; the release is picked up again on a later
            // check.
            if (JobActions.RunningJobs.Count > 0)
            {
                Exceptions.WriteErrorToEventLog($"UpdateFromReleasesApi: {JobActions.RunningJobs.Count} job(s) running — skipping");
                return;
            }

            _downloadURL = downloadUrl;
            // GetFileName makes its own synchronous HEAD request before the download starts, so a
            // failure there throws out of this method rather than being caught by the background
            // task.
            _tempPath = Path.Combine(Path.GetTempPath(), GetFileName(_downloadURL));
            // The task captures this local copy, so the download target is fixed even if a later
            // run overwrites the static field.
            string tempPath = _tempPath;
            // Download and run the installer on a background exception-safe task.
            _ = Task.Run(async () =>
            {
                try
                {
                    using HttpClient dlClient = new HttpClient();
                    Stream stream = await dlClient.GetStreamAsync(downloadUrl);
                    // The file is closed before the installer starts.
                    using (FileStream fileStream = new FileStream(tempPath, FileMode.Create))
                        await stream.CopyToAsync(fileStream);
                    // Arguments are null because the handler ignores them and only uses _tempPath.
                    OnDownloadComplete(null, null);
                }
                catch (Exception ex)
                {
                    Exceptions.WriteErrorToEventLog($"UpdateFromReleasesApi download failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Validates a requested working directory and always writes the outcome back to settings.
        /// On success the full path is saved; a failed check or a failed test saves null. The other
        /// settings are reused, and the language argument passed is null.
        /// </summary>
        public static object TestWorkingDirectory(IMessage message, ServiceContext context)
        {
            ComputerInfo computer = SettingsStorage.ReadSettings();
            string accessToken = computer.AccessToken;
            long clientID = computer.ClientId;
            string clientKey = computer.ClientKey;
            string clientVersion = computer.ClientVersion;
            bool isActive = computer.IsActive ?? false;
            string accountName = computer.AccountName;
            string workingDirectory = "";
            string clientName = computer.ClientName;

            WorkingDirTestDataInfo request = WorkingDirTestDataInfo.CreateInstance(message.Data);
            JobCredentials jobCredentialsHandler = new JobCredentials(context);
            // Credential lookup runs outside the try, so an unknown id throws to the caller and
            // nothing is saved.
            JobCredentialsInfo cred = jobCredentialsHandler.GetJobCredentials((int)request.JobCredentialsId);
            request.UserName = cred.UserName;
            request.Password = cred.Password;
            DataActionResult dataActionResult = new DataActionResult()
                                                {
                                                    MessageType = message.MessageType
                                                };
            try
            {
                if (string.IsNullOrEmpty(request.Path))
                {
                    workingDirectory = null;
                    throw new InvalidOperationException(LocalStrings.W_WorkingDirectoryIsEmptyError);
                }

                // Expands variables before the rooted check, so %ProgramData%\Work passes once
                // expanded while a relative path such as data\work is rejected.
                if (request.Path.Contains("%"))
                {
                    request.Path = Environment.ExpandEnvironmentVariables(request.Path);
                }

                if (Path.IsPathRooted(request.Path) == false)
                {
                    workingDirectory = null;
                    throw new InvalidOperationException(LocalStrings.W_WorkingDirectoryIsNotRootedError);
                }

                // Normalises the path, e.g. C:\jobs\..\work becomes C:\work. If this line throws,
                // the outer catch runs and the saved working directory stays an empty string
                // instead of null.
                string requestedWorkDir = Path.GetFullPath(request.Path);
                // Impersonation is used only when the credentials have a user name and integrated
                // security; otherwise the using variable is null and the test runs as the service
                // account.
                if (string.IsNullOrEmpty(request.UserName) == false)
                {
                    using WindowsImpersonationContextFacade wicf = cred.IntegratedSecurity
                        ? new WindowsImpersonationContextFacade(cred)
                        : null;
                    try
                    {
                        SqlEnvironment.TestWorkingDir(requestedWorkDir);
                        dataActionResult.IsSuccess = true;
                        workingDirectory = requestedWorkDir;
                    }
                    catch (Exception)
                    {
                        // The original test exception is replaced with a fixed message.
                        dataActionResult.Error = new InvalidOperationException(
                            LocalStrings.W_WorkingDirectoryUserNameError);
                        dataActionResult.IsSuccess = false;
                        workingDirectory = null;
                    }
                }
                else
                {
                    try
                    {
                        SqlEnvironment.TestWorkingDir(requestedWorkDir);
                        dataActionResult.IsSuccess = true;
                        workingDirectory = requestedWorkDir;
                    }
                    catch (Exception e)
                    {
                        dataActionResult.Error = e;
                        dataActionResult.IsSuccess = false;
                        workingDirectory = null;
                    }
                }
            }
            catch (Exception e)
            {
                dataActionResult.Error = e;
                Exceptions.WriteErrorToEventLog($"{dataActionResult.Error}/{e.Message}15eventlog");
            }

            ConfigService configService = new ConfigService(context);
            // Runs after every path through the try, passing the record returned by SaveSettings
            // to the config service.
            configService.UpdateComputerInfo(
                             SettingsStorage.SaveSettings(accountName,
                                                          accessToken,
                                                          clientID,
                                                          clientKey,
                                                          clientName,
                                                          clientVersion,
                                                          isActive,
                                                          workingDirectory,
                                                          null));
            return dataActionResult;
        }

        /// <summary>
        /// Echoes the deserialized request back, filled with either server and database information
        /// or error details.
        /// </summary>
        public static object RequestEnvironment(IMessage message, ServiceContext context)
        {
            var request = JsonConvert.DeserializeObject<ResponseEnvironmentDataInfo>(message.Data);
            try
            {
                JobCredentials jobCredentialsHandler = new JobCredentials(context);
                JobCredentialsInfo cred =
                    new JobCredentialsInfo();
                var credentialsShortInfos = jobCredentialsHandler.GetJobCredentialsShortItems();
                try
                {
                    // If no short item matches CredentialsId, FirstOrDefault gives null and
                    // reading Id throws. The empty catch then leaves the blank instance, which the
                    // Server check below rejects when its Server is null.
                    cred = jobCredentialsHandler.GetJobCredentials(
                        credentialsShortInfos.Where(m => m.Id == request.CredentialsId)
                             .FirstOrDefault()
                             .Id
                    );
                }
                catch (Exception)
                {
                }

                if (cred.Server == null)
                {
                    throw new Exception("Sql Bağlantısı bulunamadı. Lütfen yapılandırma uygulamasından bir Sql Bağlantısı ekleyin");
                }

                using WindowsImpersonationContextFacade wicf = (string.IsNullOrEmpty(cred?.UserName) == false &&
                                                                cred.IntegratedSecurity)
                    ? new WindowsImpersonationContextFacade(cred) 
                    : null;
                // Without databases, only server names are listed, each with an empty list, and
                // the credentials are not used for the lookup.
                if (request.IncludeDatabases == false)
                {
                    var sqlServers = SqlEnvironment.GetSqlServers();
                    request.SqlServersInfo = sqlServers.ToDictionary(x => x, x1 =>
                                                                                 new List<DatabaseInfo>());
                }
                else
                {
                    // Only the STATUS value is requested for each database; it is read back below
                    // by the same key.
                    var allDbs = SqlEnvironment.GetAllDatabases(cred,
                                                                new[] { "STATUS" },
                                                                null);
                    var systemDbs = SqlEnvironment.GetSystemDatabases()
                                                  .ToArray();
                    // Each database is flagged as a system database by a case-insensitive
                    // current-culture name match, so MASTER matches master.
                    request.SqlServersInfo = allDbs.ToDictionary(x => x.Key, x1 =>
                                                                             x1.Value
                                                                               .Select(x2 =>
                                                                                           new DatabaseInfo(x2.Key,
                                                                                                            x2.Value.Get("STATUS"),
                                                                                                            systemDbs.Any(x3 =>
                                                                                                                x3.Equals(x2.Key,
                                                                                                                          StringComparison.CurrentCultureIgnoreCase))))
                                                                               .ToList());
                }
            }
            catch (Exception ex)
            {
                // Errors do not throw: the message is logged, and both the exception and its
                // joined message chain (parts separated by " > ") go back in the request.
                Exceptions.WriteErrorToEventLog($"{ex.Message}16eventlog");
                request.Error = ex;
                request.Message = ex.GetFullMessage(default(byte?), " > ");
            }

            return request;
        }
    }
}
