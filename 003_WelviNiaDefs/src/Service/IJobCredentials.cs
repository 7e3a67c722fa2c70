/*
 * Stores and tests job credentials: fetch by int id, save, list short items, test a record, and
 * delete by long id.
 */
using WelviNia.Defs.Job;

namespace WelviNia.Defs.Service;

public interface IJobCredentials
{
    JobCredentialsInfo GetJobCredentials(int JobCredentialsId);

    JobCredentialsInfo SaveJobCredentials(JobCredentialsInfo info);

    JobCredentialsShortInfo[] GetJobCredentialsShortItems();

    JobCredentialsTestResult TestJobCredentials(JobCredentialsInfo info);

    void DeleteJobCredentialsInfo(long id);
}
