using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WelviNia.Defs.Messasges.Data.Common;
using WelviNia.Messages.Client.Core;
using WelviNia.Service.Context;

namespace WelviNia.Service.Handling.Messages
{
    /// <summary>
    /// Dispatches a message from the API to its handler by MessageType and returns the handler's
    /// result as Json.NET text (DataActionResult carries an Exception). An unknown type or a
    /// throwing handler gives a failed DataActionResult.
    /// </summary>
    internal static class MessageActionHub
    {
        /// <summary>
        /// Indexer initializers overwrite, so a type listed twice silently keeps its last handler.
        /// </summary>
        private static readonly Dictionary<int, Func<IMessage, ServiceContext, object>> Actions = new()
        {
            [DataMessageType.RequestEnvironment] = EnvironmentActions.RequestEnvironment,
            [DataMessageType.TestWorkingDirectory] = EnvironmentActions.TestWorkingDirectory,
            [DataMessageType.ChangeAgentConfiguration] = EnvironmentActions.ChangeAgentConfiguration,
            [DataMessageType.SetLicense] = EnvironmentActions.SetLicense,
            [DataMessageType.AutoUpdate] = EnvironmentActions.CheckForUpdate,
            [DataMessageType.DeleteDestination] = DestinationActions.DeleteDestination,
            [DataMessageType.TestDestination] = DestinationActions.TestDestination,
            [DataMessageType.SaveDestination] = DestinationActions.SaveDestination,
            [DataMessageType.SaveJob] = JobActions.SaveJob,
            [DataMessageType.DeleteJob] = JobActions.DeleteJob,
            [DataMessageType.RunJob] = JobActions.RunJob,
            [DataMessageType.CancelJob] = JobActions.CancelJob,
            [DataMessageType.BackupRestore] = JobActions.BackupRestore,
            [DataMessageType.BackupDownload] = JobActions.BackupDownload,
            [DataMessageType.BackupDownloadStorage] = JobActions.BackupDownloadStorage,
            [DataMessageType.BackupDeleteStorage] = JobActions.BackupDeleteStorage,
        };

        public static string InvokeAction(IMessage message, ServiceContext context)
        {
            object result;
            try
            {
                // The throw for an unknown type lands in the catch below, so it gives the same
                // failed result as a throwing handler.
                result = Actions.TryGetValue(message.MessageType, out var action)
                    ? action(message, context)
                    : throw new NotSupportedException($"Unknown message type {message.MessageType}");
            }
            catch (Exception ex)
            {
                // The whole Exception object is put into the reply and serialized with it.
                result = new DataActionResult { MessageType = message.MessageType, IsSuccess = false, Error = ex };
            }

            // Default Json.NET settings are used; a handler returning null gives the text "null".
            return JsonConvert.SerializeObject(result);
        }
    }
}
