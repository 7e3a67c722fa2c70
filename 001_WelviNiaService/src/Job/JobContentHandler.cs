/*
 * Sends job data from the service to a remote web API: last-run times, job records, credentials
 * and destinations. Every method creates its own client from ApiClientFactory, disposes it when
 * the method ends, and blocks on the async call with GetAwaiter().GetResult(). Callers therefore
 * wait for the request and get the original exception rather than an AggregateException. Only the
 * two credential methods catch failures and write them to the event log; the others let errors
 * reach the caller.
 */
using WelviNia.Context.Data;
using WelviNia.Defs.Job;
using WelviNia.Defs.Messasges.Data;
using WelviNia.Defs.Messasges.Data.Destination;
using WelviNia.Defs.Service;
using WelviNia.Service.Context;
using WelviNia.Web.Client;
using System;
using System.Collections.Generic;
using Quartz;
using WelviNia.Defs.Job.Core;
using System.ServiceProcess;
using System.Text.Json;
using WelviNia.Defs.Native;
namespace WelviNia.Service.Job
{
    static class JobContentHandler
    {

        /// <summary>
        /// The JobId goes into the route. The long returned comes from the API response.
        /// </summary>
        public static long UpdateJobLastRunAt(long JobId, string LastRunAt)
        {
            using var client = ApiClientFactory.Create();
            var res= client.PutAsync<long>($"api/job/{JobId}/lastrun", new { LastRunAt }).GetAwaiter().GetResult();
            return res;
            
        }
        /// <summary>
        /// Uses the same route as UpdateJobLastRunAt with a /client suffix, adds ClientKey to the
        /// body, and reads no result.
        /// </summary>
        public static void UpdateJobLastRunAtByClientKey(long JobId, string LastRunAt, string ClientKey)
        {
            using var client = ApiClientFactory.Create();
            client.PutAsync($"api/job/{JobId}/lastrun/client", new { ClientKey, LastRunAt }).GetAwaiter().GetResult();

        }
        /// <summary>
        /// The job is wrapped under a Job property rather than sent as the body itself, and the
        /// long returned comes from the response.
        /// </summary>
        public static long SaveJob(Jobs Job)
        {
            using var client = ApiClientFactory.Create();
            var res = client.PostAsync<long>("api/job", new { Job = Job }).GetAwaiter().GetResult();
            return res;
        }

        /// <summary>
        /// JobCredentials.SaveJobCredentials calls this after the local database save. Because any
        /// failure is only logged, the local save stands even when the API is unreachable.
        /// </summary>
        public static void SaveJobCredentials(ServiceContext ServiceContex, JobCredentialsInfo info)
        {
            try
            {
                var ClientKey = ServiceContex.ComputerInfo.ClientKey;
                using var client = ApiClientFactory.Create();
                client.PostAsync<long>("api/job/credentials", new { ClientKey, Info = info }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("SaveJobCredentials API sync: " + ex.Message);
            }
        }

        /// <summary>
        /// JobCredentials calls this before deleting locally. A logged failure does not stop that
        /// local delete, so the API may keep the credentials.
        /// </summary>
        public static void DeleteJobCredentials(ServiceContext ServiceContex, long JobId)
        {
            try
            {
                var ClientKey = ServiceContex.ComputerInfo.ClientKey;
                using var client = ApiClientFactory.Create();
                client.DeleteAsync<object>($"api/job/credentials/{ClientKey}/{JobId}").GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("DeleteJobCredentials API sync: " + ex.Message);
            }
        }

        

        /// <summary>
        /// Posts the whole list in one request under Items, using the ClientKey passed in.
        /// </summary>
        public static void SaveJobDestinations(ServiceContext ServiceContex,string ClientKey,List<DestinationDataInfo> destinationDataInfo)
        {
            
            using var client = ApiClientFactory.Create();
            client.PostAsync<object>("api/job/dest/sync", new { ClientKey, Items = destinationDataInfo }).GetAwaiter().GetResult();

        }

        /// <summary>
        /// There is no catch here, so an API failure propagates to the caller.
        /// </summary>
        public static void DeleteJobDestination(ServiceContext ServiceContex,long JobDestinationId)
        {
            var ClientKey = ServiceContex.ComputerInfo.ClientKey;
            using var client = ApiClientFactory.Create();
            client.DeleteAsync<object>($"api/job/dest/agent/{ClientKey}/{JobDestinationId}").GetAwaiter().GetResult();
        }
    }
}
