using Clients.General.Enums;
using Clients.General.Settings;
using RestSharp;
using Serilog;
using Serilog.Events;

namespace Clients.General.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// Runs the request and logs it. A failed response is logged as an error, or below error
        /// level when the settings keep it out of Sentry.
        /// </summary>
        public static RestResponse<T> Execute<T>(this RestClient client, RestRequest request, ILogger logger, LoggingSettings settings = null)
        {
            logger.Information("[{Method}] {Resource} sent.", request.Method, request.Resource);

            var response = client.Execute<T>(request);

            if (response.IsSuccessful)
            {
                logger.Information("[{Method}] {Resource} answered {StatusCode}: {Content}", request.Method, request.Resource, response.StatusCode, response.Content);
            }
            else
            {
                var level = settings?.SentryHandling == HandlingType.DontSendToSentry ? LogEventLevel.Warning : LogEventLevel.Error;
                logger.Write(level, response.ErrorException, "[{Method}] {Resource} failed with {StatusCode}: {ErrorMessage} {Content}",
                    request.Method, request.Resource, response.StatusCode, response.ErrorMessage, response.Content);
            }

            return response;
        }
    }
}
