/*
 * Sends card-payment operations to one configured server. The constructor builds a single
 * RestClient from the config's Server, and each public method posts its body as JSON to a fixed
 * relative route. Each request goes to the shared Execute extension for sending, logging and
 * deserialization. Every operation uses the same 7-minute timeout, and only Settle and Sale also
 * pass logging settings. All methods share the one RestClient, so they depend on the constructor
 * having created it.
 */
using System;
using System.Net;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Clients.General.Enums;
using Clients.General.Extensions;
using Clients.General.Settings;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace Clients.Dejavoo.Clients
{
    public sealed class PaymentClient : IPaymentClient
    {
        /// <summary>
        /// Routes are relative, so they are appended to the base address in
        /// DejavooClientConfig.Server.
        /// </summary>
        private const string AuthRoute = "v2/Payment/Auth";
        private const string TipAdjustRoute = "v2/Payment/TipAdjust";
        private const string ReturnRoute = "v2/Payment/Return";
        private const string VoidRoute = "v2/Payment/Void";
        private const string SaleRoute = "v2/Payment/Sale";
        private const string StatusListRoute = "v2/Payment/StatusList";
        private const string StatusRoute = "v2/Payment/Status";
        private const string SettleRoute = "v2/Payment/Settle";

        private readonly ILogger _logger;
        private readonly DejavooClientConfig _config;
        private readonly RestClient _client;

        public PaymentClient(DejavooClientConfig config, ILogger logger)
        {
            _config = config;
            _logger = logger;

            // This is a process-wide setting, and it is applied before the client is created so
            // the payment connections are opened with it.
            ServicePointManager.UseNagleAlgorithm = false;

            // If Server is not a usable base address, the RestClient constructor throws. The
            // exception is only logged at Information level, the constructor returns normally, and
            // _client stays null.
            try
            {
                _client = new RestClient(_config.Server);
                _client.UseNewtonsoftJson();
            }
            catch (Exception exception)
            {
                _logger.Information("Server value is incorrect, need to set the correct value and restart IikoFront, ErrorMessage: {ErrorMesage}", exception.Message);
            }
        }

        /// <summary>
        /// Posts a SettleBody and reads only the GeneralResponse part of the reply.
        /// </summary>
        public RestResponse<SettleResponseData> Settle(SettleBody body)
        {
            // 7 minutes is 420000 ms, the same value every method here uses, and far longer than
            // the 5-second status check in CommonClient.
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(SettleRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;
            
            // Only Settle and Sale set SentryHandling to DontSendToSentry; the other methods call
            // the Execute overload without settings.
            var loggingSettings = new LoggingSettings
            {
                SentryHandling = HandlingType.DontSendToSentry
            };

            return _client.Execute<SettleResponseData>(request, _logger, loggingSettings);
        }

        /// <summary>
        /// Auth, TipAdjust, Return, Void and Sale all post a DejavooBody and read a ResponseData.
        /// They differ only by route, plus the logging settings that Sale passes.
        /// </summary>
        public RestResponse<ResponseData> Auth(DejavooBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(AuthRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            return _client.Execute<ResponseData>(request, _logger);
        }

        public RestResponse<ResponseData> TipAdjust(DejavooBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(TipAdjustRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            return _client.Execute<ResponseData>(request, _logger);
        }

        public RestResponse<ResponseData> Return(DejavooBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(ReturnRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            return _client.Execute<ResponseData>(request, _logger);
        }

        public RestResponse<ResponseData> Void(DejavooBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(VoidRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            return _client.Execute<ResponseData>(request, _logger);
        }

        public RestResponse<ResponseData> Sale(DejavooBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(SaleRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            var loggingSettings = new LoggingSettings
            {
                SentryHandling = HandlingType.DontSendToSentry
            };

            return _client.Execute<ResponseData>(request, _logger, loggingSettings);
        }

        /// <summary>
        /// Requests the transactions between TransactionFromIndex and TransactionToIndex and reads
        /// them as one StatusListResponseData whose Transactions array holds ResponseData items.
        /// </summary>
        public RestResponse<StatusListResponseData> GetStatusList(StatusListBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(StatusListRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;
            
            return _client.Execute<StatusListResponseData>(request, _logger);
        }

        /// <summary>
        /// Posts a StatusBody and returns the transaction in the same ResponseData shape as the
        /// payment calls.
        /// </summary>
        public RestResponse<ResponseData> GetStatus(StatusBody body)
        {
            var timeout = (int) TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(StatusRoute, Method.Post)
                .AddJsonBody(body, "application/json")
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            return _client.Execute<ResponseData>(request, _logger);
        }
    }
}
