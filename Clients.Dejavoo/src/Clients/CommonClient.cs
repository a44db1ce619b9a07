/*
 * Asks a payment server for a terminal's status. Each call builds a throwaway RestClient for the
 * given server and posts to the fixed status route with the terminal number and auth key as
 * encoded query parameters. It returns the typed reply produced by the shared Execute extension,
 * which also receives the logger.
 */
using System;
using System.Net;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.General.Extensions;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace Clients.Dejavoo.Clients
{
    public sealed class CommonClient : ICommonClient
    {
        private const string TerminalStatusRoute = "spin/v2/Common/TerminalStatus";
        
        private readonly ILogger _logger;
        
        public CommonClient(ILogger logger)
        {
            _logger = logger;
        }

        public RestResponse<ResponseData> TerminalStatus(string server, string authKey, string tpn)
        {
            // This is a process-wide ServicePointManager setting, so it also applies to every
            // other HTTP connection the process opens later, not just this call.
            ServicePointManager.UseNagleAlgorithm = false;

            using var client = new RestClient(server);
            client.UseNewtonsoftJson();
            
            // 5 seconds becomes 5000 ms; a terminal that does not answer within that time has its
            // request abandoned.
            var timeout = (int) TimeSpan.FromSeconds(5).TotalMilliseconds;
            var request = new RestRequest(TerminalStatusRoute, Method.Post)
                .AddQueryParameter("request.tpn", tpn, true)
                .AddQueryParameter("request.authkey", authKey, encode: true)
                .AddHeader("Content-Type", "application/json");
            request.Timeout = timeout;

            return client.Execute<ResponseData>(request, _logger);
        }
    }
}
