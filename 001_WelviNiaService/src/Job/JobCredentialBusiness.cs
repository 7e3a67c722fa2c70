/*
 * Manages job credentials. JobCredentials stores them in a local database through
 * ClientContentDatabaseHandler and copies saves and deletes to the web API through
 * JobContentHandler. JobCredentialBusiness checks that a credential set works by running a
 * database query, a working-folder lookup and a temp-folder test in order. It reports the first
 * failure as a result object instead of throwing.
 */
using WelviNia.Context.Data;
using WelviNia.Defs.Job;
using WelviNia.Defs.Job.Core;
using WelviNia.Defs.Native;
using WelviNia.Defs.Service;
using WelviNia.Service.Storage;
using System;

namespace WelviNia.Service.Job
{
	public class JobCredentialBusiness
	{
		public JobCredentialsTestResult TestJobCredentials(JobCredentialsInfo info)
		{
			var testResult = new JobCredentialsTestResult();
			try
			{
				var ClientSettings = SettingsStorage.ReadSettings();
				// When IntegratedSecurity is false this is null, and a using block on null
				// disposes nothing. In that case the checks run under the service's own account
				// instead of the impersonated one.
				var ImpersonationContext = info.IntegratedSecurity ? new WindowsImpersonationContextFacade(info) : null;
				using (ImpersonationContext)
				{
					// 1️ service account must be able to connect
					SqlEnvironment.GetAllDatabases(info, new[] { "STATUS" }, null);

					// 2️  service account must see folders
					var workingFolder = UserWorkingFolders.GetWorkingFolders(info, ClientSettings?.WorkingDir);
					// An empty backup or temp folder path counts as a failed test. The exception
					// message is copied into ErrorMessage.
					var backupFolder = workingFolder.GetBackupFolder();
					if (string.IsNullOrEmpty(backupFolder))
						throw new InvalidOperationException("Strings.Job_DatabseBackupFolderIsEmptyError");

					var tempFolder = workingFolder.GetTempFolder();
					if (string.IsNullOrEmpty(tempFolder))
						throw new InvalidOperationException("workingFolder.GetTempFolder()");

					SqlEnvironment.TestTemporaryFolder(tempFolder);
				}

				// This is reached only if every check above completed without throwing.
				testResult.IsSuccess = true;
			}
			catch (Exception ex)
			{
				testResult.IsSuccess = false;
				testResult.ErrorMessage = ex.Message;
			}

			return testResult;
		}
	}

	public class JobCredentials : IJobCredentials
	{

		public JobCredentials(Context.ServiceContext context)
		{
			Context = context;
		}
		public Context.ServiceContext Context
		{ get; }
		public JobCredentialsInfo GetJobCredentials(int JobCredentialsId)
		{
			return new ClientContentDatabaseHandler().GetJobCredentials(JobCredentialsId);
		}

		/// <summary>
		/// The record returned by the local save, not the input, is what gets sent to the API. A
		/// failed sync is only logged.
		/// </summary>
		public JobCredentialsInfo SaveJobCredentials(JobCredentialsInfo info)
		{
			var res = new ClientContentDatabaseHandler().SaveJobCredentials(info);
			JobContentHandler.SaveJobCredentials(Context, res);
			return res;
		}

		public JobCredentialsShortInfo[] GetJobCredentialsShortItems()
		{
			return new ClientContentDatabaseHandler().GetJobCredentialsShortItems();
		}

		/// <summary>
		/// The remote delete runs first. Its failure is caught and logged inside JobContentHandler,
		/// so the local delete below still runs.
		/// </summary>
		public void DeleteJobCredentialsInfo(long id)
		{
			JobContentHandler.DeleteJobCredentials(Context, id);

			new ClientContentDatabaseHandler().DeleteJobCredentials(id);
		}

		public JobCredentialsTestResult TestJobCredentials(JobCredentialsInfo info)
		{
			return new JobCredentialBusiness().TestJobCredentials(info);
		}

	}
}
