using System;
using System.Globalization;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Example
{
    /// <summary>
    /// Calls the client library as its callers do, one job a command line.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"Payment gateway (GATEWAY_URL, default http://127.0.0.1:8400/):
  sale|auth|return|void|tipadjust TPN AUTHKEY AMOUNT REFERENCEID [TIP]
  status TPN AUTHKEY REFERENCEID
  statuslist TPN AUTHKEY FROMINDEX TOINDEX
  settle TPN AUTHKEY
  terminalstatus TPN AUTHKEY
Storage bucket (AWS_ENDPOINT_URL_S3 points at it):
  s3-create BUCKET ACCESSKEY SECRETKEY KEY CONTENT
  s3-list BUCKET ACCESSKEY SECRETKEY TPN[,TPN...] [EXCLUDEDLINE[,EXCLUDEDLINE...]]
  s3-get|s3-delete BUCKET ACCESSKEY SECRETKEY KEY
  s3-rename BUCKET ACCESSKEY SECRETKEY KEY NEWKEY";

        public static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException || exception is FormatException || exception is ArgumentException)
            {
                Console.WriteLine($"{exception.Message}\n{Usage}");
                return 2;
            }
        }

        private static void Run(string[] args)
        {
            if (args[0].StartsWith("s3-"))
            {
                RunBucket(args);
                return;
            }

            var server = Environment.GetEnvironmentVariable("GATEWAY_URL") ?? "http://127.0.0.1:8400/";
            var logger = Log.Logger;
            var client = new PaymentClient(new DejavooClientConfig { Server = server }, logger);
            RestResponse response = args[0] switch
            {
                "sale" => client.Sale(Body(args)),
                "auth" => client.Auth(Body(args)),
                "return" => client.Return(Body(args)),
                "void" => client.Void(Body(args)),
                "tipadjust" => client.TipAdjust(Body(args)),
                "status" => client.GetStatus(new StatusBody { Tpn = args[1], Authkey = args[2], ReferenceId = args[3] }),
                "statuslist" => client.GetStatusList(new StatusListBody { Tpn = args[1], Authkey = args[2], TransactionFromIndex = int.Parse(args[3]), TransactionToIndex = int.Parse(args[4]) }),
                "settle" => client.Settle(new SettleBody { Tpn = args[1], Authkey = args[2], ReferenceId = Guid.NewGuid().ToString() }),
                "terminalstatus" => new CommonClient(logger).TerminalStatus(server, args[2], args[1]),
                _ => throw new ArgumentException($"Unknown command '{args[0]}'.")
            };
            Console.WriteLine($"{args[0]}: HTTP {(int)response.StatusCode} {response.ErrorMessage}\n{response.Content}");
        }

        private static void RunBucket(string[] args)
        {
            var client = new RemotePaymentClient(Log.Logger, new CachingService());
            var settings = new AwsSettings { BucketName = args[1], AccessKey = args[2], SecretKey = args[3], TpnList = args[0] == "s3-list" ? args[4].Split(',') : new string[0] };
            switch (args[0])
            {
                case "s3-create":
                    client.SentToS3(settings, s3 => client.CreateFile(s3, settings, args[4], args[5]));
                    break;
                case "s3-list":
                    var payments = client.GetPayments(settings, args.Length > 5 ? args[5].Split(',') : new string[0]);
                    Console.WriteLine(payments is null ? "The bucket could not be read." : JsonConvert.SerializeObject(payments, Formatting.Indented));
                    return;
                case "s3-get":
                    var data = client.SentToS3(settings, s3 => client.TryGetFileData(s3, settings, args[4], out var text) ? text : null);
                    Console.WriteLine(data ?? $"{args[4]} was not found.");
                    return;
                case "s3-rename":
                    client.SentToS3(settings, s3 => client.RenameFile(s3, settings, args[4], args[5]));
                    break;
                case "s3-delete":
                    client.SentToS3(settings, s3 => client.DeleteFile(s3, settings, args[4]));
                    break;
                default:
                    throw new ArgumentException($"Unknown command '{args[0]}'.");
            }
            Console.WriteLine($"{args[0]} {args[4]}: done. Keys now: {string.Join(", ", client.SentToS3(settings, s3 => s3.ListObjectsV2(new Amazon.S3.Model.ListObjectsV2Request { BucketName = args[1] }).S3Objects.ConvertAll(item => item.Key)) ?? new())}");
        }

        private static DejavooBody Body(string[] args)
        {
            decimal? tip = args.Length > 5 ? Amount(args[5]) : null;
            return new DejavooBody(args[1], args[2], Amount(args[3]), args[4], args[4], tip) { MerchantNumber = 1 };
        }

        private static decimal Amount(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);
    }
}
