using System.Diagnostics;
using WelviNia.Web.Client;

namespace WelviNia.Tools
{
    public static class ExceptionExt
    {
        /// <summary>
        /// Sends the error to the API's computer log. Callers do not await it; the task never faults,
        /// so a failure to log (no network, no token) is dropped.
        /// </summary>
        public static async Task LogError(this string clientKey, string source, Exception exception)
        {
            try
            {
                using var api = ApiClientFactory.Create();
                await api.LogErrorAsync(clientKey ?? string.Empty, source, exception.GetFullMessage()).ConfigureAwait(false);
            }
            catch
            {
                // The error sink itself never throws.
            }
        }

        /// <summary>
        /// The messages of the exception and its inner exceptions, outermost first; depth caps how
        /// many are taken (null: all).
        /// </summary>
        public static string GetFullMessage(this Exception exception, byte? depth = null, string separator = " > ")
        {
            var messages = new List<string>();
            for (var e = exception; e != null && (depth == null || messages.Count < depth); e = e.InnerException)
                messages.Add(e.Message);
            return string.Join(separator, messages);
        }

        /// <summary>Writes a diagnostic line to the trace listeners.</summary>
        public static void LogOnlyVariable(this string text) => Trace.WriteLine(text, "WelviNia");
    }
}
