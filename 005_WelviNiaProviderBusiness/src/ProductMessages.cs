/*
 * Builds the user-facing texts for the client configuration screens by filling resource format
 * strings with product and service names, URLs and version numbers. Each member reads a template
 * from ClientConfigMessages and, where needed, formats it with values from ProductInfo or
 * ClientConfigMessages. Nothing is cached, so every read formats the template again, and no state
 * is kept between calls. Only GetAgentRegisteredMessage does more than format: it also builds a
 * link that carries a client id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelviNia.Provider.Resources;

namespace WelviNia.Provider.Business
{
    public static class ProductMessages
    {
        /// <summary>
        /// The resource's first placeholder receives the service URL and its second the service
        /// name.
        /// </summary>
        public static string AgentNameInfoMessage
            => string.Format(ClientConfigMessages.AgentNameInfoMessage, ProductInfo.ServiceUrl, ProductInfo.ServiceName);

        public static string GetAgentRegisteredMessage(
            string agentName, string location = null, Dictionary<string, string> parameters = null)
        {
            // A null dictionary makes the whole expression null. A dictionary without a "client"
            // key yields the default pair, whose Value is also null. Either way the id falls back
            // to an empty string on the next line.
            var clientId = parameters?.FirstOrDefault(x => x.Key == "client").Value;
            // With parameters {"client": "a b"}, the link becomes ServiceUrl plus "?client=a b".
            // AbsoluteUri then escapes the space as %20. The Uri constructor throws if ServiceUrl
            // does not form an absolute URI.
            var url = new Uri($"{ProductInfo.ServiceUrl}?client={clientId ?? string.Empty}");
            return string.Format(ClientConfigMessages.AgentRegisteredMessage, agentName, url.AbsoluteUri, ProductInfo.ServiceName);
        }

        public static string AgentRegistrationRemovedMessage
            => string.Format(ClientConfigMessages.AgentRegistrationRemovedMessage, ProductInfo.ServiceName);

        /// <summary>
        /// Unlike most members, this takes the service name from the resources rather than from
        /// ProductInfo.
        /// </summary>
        public static string ConnectCommandText
            => string.Format(ClientConfigMessages.ConnectCommandText1, ClientConfigMessages.ServiceName);

        public static string ConnectedCloseMessage
            => string.Format(ClientConfigMessages.ConnectedCloseMessage, ProductInfo.ProductName, ProductInfo.ServiceUrl);

        public static string ConnectedSuccessMessage
            => string.Format(ClientConfigMessages.ConnectedSuccessMessage, ProductInfo.ServiceUrl, ProductInfo.ServiceName);

        public static string MainDescriptionLoading
            => ClientConfigMessages.MainDescriptionLoading;

        public static string MainDescriptionNtServiceOffline
            => ClientConfigMessages.MainDescriptionNtServiceOffline;

        public static string MainDescriptionProgress
            => ClientConfigMessages.MainDescriptionProgress;

        public static string MainDescriptionRegistered
            => string.Format(ClientConfigMessages.MainDescriptionRegistered, ProductInfo.ServiceName);

        public static string MainDescriptionRemoving
            => ClientConfigMessages.MainDescriptionRemoving;

        public static string MainDescriptionUpdateCancelled
            => ClientConfigMessages.MainDescriptionUpdateCancelled;

        public static string MainDescriptionUpdateError
            => ClientConfigMessages.MainDescriptionUpdateError;

        public static string MainDescriptionUpdating
            => ClientConfigMessages.MainDescriptionUpdating;

        public static string MainDescriptionWelcome
            => string.Format(ClientConfigMessages.MainDescriptionWelcome, ProductInfo.ServiceName);

        /// <summary>
        /// The version is inserted as given. A null version formats as an empty string, as
        /// string.Format does for null arguments.
        /// </summary>
        public static string MainTextConnected(string version)
            => string.Format(ClientConfigMessages.MainTextConnected, ClientConfigMessages.ProductName, version);

        public static string MainTextNotConnected(string version)
             => string.Format(ClientConfigMessages.MainTextNotConnected, ClientConfigMessages.ProductName, version);

        public static string MainTextOffline
            => string.Format(ClientConfigMessages.MainTextOffline, ClientConfigMessages.ProductName);

        public static string RegisteredMainSubText
            => ClientConfigMessages.RegisteredMainSubText;

        public static string RegistrationCancelledMessage
            => ClientConfigMessages.RegistrationCancelledMessage;

        public static string RegistrationRemovingConfirmation
            => string.Format(ClientConfigMessages.RegistrationRemovingConfirmation, ProductInfo.ServiceName);

        /// <summary>
        /// The URL fills the first placeholder and the service name fills the second, in the same
        /// order as AgentNameInfoMessage.
        /// </summary>
        public static string SecretKeyObtainMessage
            => string.Format(ClientConfigMessages.SecretKeyObtainMessage, ProductInfo.ServiceUrl, ProductInfo.ServiceName);
    }
}
