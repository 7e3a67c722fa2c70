/*
 * Keeps the client registration and settings through TokenStorage, converting between its
 * TokenData and the ComputerInfo callers use. Before every save or read, a legacy config.txt in
 * the settings folder is merged into TokenStorage and deleted, at most once per process. Reads
 * return a placeholder with no key and the machine name when nothing is registered.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using WelviNia.Defs.AccountContent;
using WelviNia.Provider.Business;
using WelviNia.Web.Client;
using WelviNia.Tools;

namespace WelviNia.Service.Storage
{
    public class SettingsStorage
    {
        /// <summary>
        /// Set before the migration runs, so a failed attempt is not retried until the process
        /// restarts.
        /// </summary>
        private static bool _migrated;

        /// <summary>
        /// Null arguments keep the stored value, so callers can update a subset of fields. IsActive
        /// and ClientId are plain values and always overwrite.
        /// </summary>
        public static ComputerInfo SaveSettings(string AccountName, string AccessToken, long ClientId, string ClientKey, string ClientName, string ClientVersion, bool isActive, string workingDir = null, string? Language = null)
        {
            MigrateConfigIfNeeded();
            TokenStorage.InvalidateCache();

            TokenData td = TokenStorage.Load() ?? new TokenData();
            // Only null keeps the old value; an empty string is not null and replaces it.
            td.ClientKey = ClientKey ?? td.ClientKey;
            td.AccessToken = AccessToken ?? td.AccessToken;
            td.MachineId = ClientName ?? td.MachineId;
            td.WorkingDir = workingDir ?? td.WorkingDir;
            td.Language = Language ?? td.Language;
            td.IsActive = isActive;
            td.AccountName = AccountName ?? td.AccountName;
            td.ClientId = ClientId;
            td.ClientVersion = ClientVersion ?? td.ClientVersion;

            TokenStorage.Save(td);
            // Returns the merged record, not only the fields passed in.
            return ToComputerInfo(td);
        }

        public static ComputerInfo ReadSettings()
        {
            MigrateConfigIfNeeded();
            TokenStorage.InvalidateCache();

            TokenData? td = TokenStorage.Load();
            // An empty ClientKey counts as unregistered even when other fields are stored.
            if (td == null || string.IsNullOrEmpty(td.ClientKey))
            {
                return new ComputerInfo
                {
                    ClientKey = null,
                    ClientName = Environment.MachineName,
                    IsActive = false,
                    WorkingDir = null
                };
            }

            return ToComputerInfo(td);
        }

        /// <summary>
        /// Builds the same unregistered placeholder as ReadSettings without touching storage or
        /// running the migration.
        /// </summary>
        public static ComputerInfo CreateUnregistered()
        {
            return new ComputerInfo
            {
                ClientKey = null,
                ClientName = Environment.MachineName,
                IsActive = false
            };
        }

        private static ComputerInfo ToComputerInfo(TokenData td)
        {
            return new ComputerInfo
            {
                ClientKey = td.ClientKey,
                AccessToken = td.AccessToken,
                ClientName = string.IsNullOrEmpty(td.MachineId) ? Environment.MachineName : td.MachineId,
                WorkingDir = td.WorkingDir,
                Language = td.Language,
                IsActive = td.IsActive,
                AccountName = td.AccountName,
                ClientId = td.ClientId,
                ClientVersion = td.ClientVersion
            };
        }

        private static void MigrateConfigIfNeeded()
        {
            if (_migrated)
            {
                return;
            }
            _migrated = true;

            // The legacy file lives in the settings folder returned by
            // EnvironmentInfoBase.GetSettingsPath.
            string configPath = EnvironmentInfoBase.GetSettingsPath() + @"\config.txt";
            if (!File.Exists(configPath))
            {
                return;
            }

            try
            {
                string readAll = File.ReadAllText(configPath);
                ComputerInfo? computerInfo = JsonConvert.DeserializeObject<ComputerInfo>(readAll);
                if (computerInfo == null)
                {
                    return;
                }

                TokenData td = TokenStorage.Load() ?? new TokenData();
                // A key or token already in TokenStorage wins over the legacy file; Language and
                // WorkingDir instead take the file's value whenever it is non-empty.
                if (string.IsNullOrEmpty(td.ClientKey) && !string.IsNullOrEmpty(computerInfo.ClientKey))
                {
                    td.ClientKey = computerInfo.ClientKey;
                }

                if (string.IsNullOrEmpty(td.AccessToken) && !string.IsNullOrEmpty(computerInfo.AccessToken))
                {
                    td.AccessToken = computerInfo.AccessToken;
                }

                td.Language = !string.IsNullOrEmpty(computerInfo.Language) ? computerInfo.Language : td.Language;
                td.WorkingDir = !string.IsNullOrEmpty(computerInfo.WorkingDir) ? computerInfo.WorkingDir : td.WorkingDir;
                // IsActive is nullable in the legacy data, and a missing value keeps the stored
                // flag.
                td.IsActive = computerInfo.IsActive ?? td.IsActive;
                td.MachineId = string.IsNullOrEmpty(td.MachineId) ? Environment.MachineName : td.MachineId;

                TokenStorage.Save(td);

                // Deleted only after a successful save, so a file that fails to parse stays where
                // it is.
                File.Delete(configPath);
            }
            catch
            {
                // config.txt bozuksa sessizce gec.
            }
        }
    }
}
