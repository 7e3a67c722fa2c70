using Newtonsoft.Json;
using Quartz;
using WelviNia.Context.Data;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Backup;
using WelviNia.Defs.Job;
using WelviNia.Defs.Messasges.Data.Common;
using WelviNia.Messages.Client.Core;
using WelviNia.Service;
using WelviNia.Service.Context;
using WelviNia.Service.Handling.Messages;
using WelviNia.Service.Scheduler;
using TaskScheduler = WelviNia.Service.Scheduler.TaskScheduler;
using WelviNia.Tests.Fixtures;
using Xunit;

namespace WelviNia.Tests.Handling;

[Collection("SettingsFolder")]
public class JobActionsTests
{
	const string Key = "jobs-test";

	/// <summary>
	/// Parses the hub's JSON reply back into a DataActionResult, so the tests read IsSuccess,
	/// Message and Error directly.
	/// </summary>
	static DataActionResult Send(ServiceContext context, int type, object data) =>
		DataActionResult.CreateInstance(MessageActionHub.InvokeAction(
			new DataMessage { MessageType = type, Data = JsonConvert.SerializeObject(data), ClientKey = Key }, context));

	[Fact]
	public async Task JobIsSavedScheduledRunCancelledAndDeleted()
	{
		var api = ApiStandIn.Shared;
		var context = new ServiceContext(new WelviNiaService(), new ComputerInfo { ClientKey = Key });
		new TaskScheduler(context).Start();
		try
		{
			var job = new Jobs
			{
				ClientJobId = 77,
				JobInfo = new Job { JobName = "nightly", ScheduleConfig = true, ScheduleType = "Daily", RepeatDayHour = "90", ClientKey = Key }
			};
			var saved = Send(context, DataMessageType.SaveJob, new JobsExt { Jobs = job });
			Assert.True(saved.IsSuccess, saved.Error?.Message);
			// On success, Message carries the local job id as text.
			int localId = int.Parse(saved.Message);
			Assert.Equal("nightly", new JobDatabaseHandler().GetJobInfo(localId).JobName);

			// The server saves it again knowing only its own id: the same row and the same triggers.
			Assert.Equal(localId.ToString(), Send(context, DataMessageType.SaveJob, new JobsExt { Jobs = job }).Message);
			// The re-save must not add a second schedule: the trigger is found under the key built
			// from the local id, and its data points back to that job.
			var trigger = await context.Scheduler.GetTrigger(new TriggerKey($"JOB={localId};BackupType=Full"));
			Assert.Equal(localId, Convert.ToInt32(trigger.JobDataMap["JobId"]));
			Assert.True(api.Agent(Key).GetProperty("nextRuns").TryGetProperty("77", out _));

			// Run now: refused licence, so the run ends with InvalidLicense on a backup of the server's job.
			var run = Send(context, DataMessageType.RunJob, new BackupRun { JobId = 77, ClientJobId = localId });
			Assert.True(run.IsSuccess, run.Error?.Message);
			var agent = api.Agent(Key);
			// The API records the backup under the server's job id 77, not the local id.
			var backup = agent.GetProperty("backups").EnumerateArray().Single(b => b.GetProperty("jobId").GetInt64() == 77);
			long backupId = backup.GetProperty("backupId").GetInt64();
			Assert.Contains(agent.GetProperty("logs").EnumerateArray(),
				l => l.GetProperty("backupId").GetInt64() == backupId && l.GetProperty("actionType").GetString() == "InvalidLicense");

			// Cancelling by backup id adds a Stoped log entry for that backup.
			Assert.True(Send(context, DataMessageType.CancelJob, new JobCancel { BackupId = backupId, ClientKey = Key, Message = "stop" }).IsSuccess);
			Assert.Contains(api.Agent(Key).GetProperty("logs").EnumerateArray(),
				l => l.GetProperty("backupId").GetInt64() == backupId && l.GetProperty("actionType").GetString() == "Stoped");

			Assert.True(Send(context, DataMessageType.DeleteJob, new JobsExt { Jobs = new Jobs { JobId = localId, ClientJobId = 77 } }).IsSuccess);
			Assert.Null(new JobDatabaseHandler().GetJobInfo(localId));
			// Deleting the job removes its Quartz job from the SQL_BACKUP group as well as its
			// row.
			Assert.False(await context.Scheduler.CheckExists(new JobKey($"JOB={localId}", "SQL_BACKUP")));

			// A job this agent does not hold cannot be run.
			Assert.False(Send(context, DataMessageType.RunJob, new BackupRun { JobId = 77, ClientJobId = localId }).IsSuccess);
		}
		finally
		{
			new TaskScheduler(context).Stop();
		}
	}

	[Fact]
	public async Task AStoredJobThatCannotBeScheduledLeavesTheNextScheduledAtStart()
	{
		var jobs = new JobDatabaseHandler();
		// BackupStart is not a date, so job 91 cannot be scheduled at start, yet job 92, saved
		// after it, must still get its Quartz job.
		jobs.SaveJobInfo(0, 91, new Job { JobName = "broken", ScheduleConfig = true, ScheduleType = "Hourly", BackupStart = "not a date", ClientKey = Key });
		long daily = jobs.SaveJobInfo(0, 92, new Job { JobName = "daily", ScheduleConfig = true, ScheduleType = "Daily", RepeatDayHour = "90", ClientKey = Key });
		var context = new ServiceContext(new WelviNiaService(), new ComputerInfo { ClientKey = Key });
		new TaskScheduler(context).Start();
		try
		{
			Assert.True(await context.Scheduler.CheckExists(new JobKey($"JOB={daily}", "SQL_BACKUP")));
		}
		finally
		{
			new TaskScheduler(context).Stop();
			// This test does not reset the database, so it deletes both rows by client job id to
			// keep them out of later tests in the collection.
			jobs.DeleteJobInfo(91);
			jobs.DeleteJobInfo(92);
		}
	}
}
