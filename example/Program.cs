/*
 * A command-line driver that dispatches on the first argument. Gateway commands call PaymentClient
 * against GATEWAY_URL and print the raw response. The s3- commands call RemotePaymentClient on a
 * bucket. The host command runs DejavooPlugin inside an in-memory host, applies the steps in order
 * and shows the order, the printed text and the notifications after each one. Missing or malformed
 * arguments surface as exceptions that Main turns into the usage text and exit code 2.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App;
using Plugin.App.Models;
using Resto.Front.Api.Exceptions;
using RestSharp;
using Serilog;
using Stubs.Host;

namespace Example
{
    /// <summary>
    /// Calls the client library as its callers do, one call a command line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Amounts in these commands are parsed with the invariant culture, so a point is the
        /// decimal separator on every machine.
        /// </summary>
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
  s3-rename BUCKET ACCESSKEY SECRETKEY KEY NEWKEY
The plug-in in an in-memory host, steps run in order (settings.json beside the plug-in, or FILE):
  host [FILE.json] [pay SUM] [tip AMOUNT] [cancel] [settle] [silent AMOUNT TIP FEE] [remote SUM]";

        public static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException || exception is FormatException || exception is ArgumentException || exception is System.IO.IOException)
            {
                Console.WriteLine($"{exception.Message}\n{Usage}");
                return 2;
            }
        }

        private static void Run(string[] args)
        {
            // The host command is checked before the s3- prefix and the gateway switch, since the
            // switch's default arm would reject it.
            if (args[0] == "host")
            {
                RunHost(args);
                return;
            }

            if (args[0].StartsWith("s3-"))
            {
                RunBucket(args);
                return;
            }

            // GATEWAY_URL overrides the default, and the same server also serves terminalstatus.
            var server = Environment.GetEnvironmentVariable("GATEWAY_URL") ?? "http://127.0.0.1:8400/";
            var logger = Log.Logger;
            var client = new PaymentClient(new DejavooClientConfig { Server = server }, logger);
            // Each arm returns a typed RestResponse, which is also a RestResponse, so one print
            // line serves all of them. The settle command sends a new Guid as its reference id on
            // every run.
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
            // A request that got no answer shows status 0 together with RestSharp's error message.
            Console.WriteLine($"{args[0]}: HTTP {(int)response.StatusCode} {response.ErrorMessage}\n{response.Content}");
        }

        private static void RunBucket(string[] args)
        {
            var client = new RemotePaymentClient(Log.Logger, new CachingService());
            // TpnList is filled only for s3-list, from the comma-separated args[4], so "A1,B2"
            // gives two TPNs. Every other command gets an empty list.
            var settings = new AwsSettings { BucketName = args[1], AccessKey = args[2], SecretKey = args[3], TpnList = args[0] == "s3-list" ? args[4].Split(',') : new string[0] };
            switch (args[0])
            {
                case "s3-create":
                    client.SentToS3(settings, s3 => client.CreateFile(s3, settings, args[4], args[5]));
                    break;
                // Both s3-list and s3-get return early and skip the closing key listing, while
                // create, rename and delete fall through to it.
                case "s3-list":
                    // Excluded lines are optional: with only five arguments, nothing is excluded.
                    var payments = client.GetPayments(settings, args.Length > 5 ? args[5].Split(',') : new string[0]);
                    Console.WriteLine(payments is null ? "The bucket could not be read." : JsonConvert.SerializeObject(payments, Formatting.Indented));
                    return;
                case "s3-get":
                    // The out value of TryGetFileData cannot leave the lambda, so a miss becomes
                    // null and prints as not found.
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
            // After a create, rename or delete, this lists the bucket's keys to show the effect,
            // with args[4] as the key the command named. A null from SentToS3 prints as an empty
            // list.
            Console.WriteLine($"{args[0]} {args[4]}: done. Keys now: {string.Join(", ", client.SentToS3(settings, s3 => s3.ListObjectsV2(new Amazon.S3.Model.ListObjectsV2Request { BucketName = args[1] }).S3Objects.ConvertAll(item => item.Key)) ?? new())}");
        }

        /// <summary>
        /// Does what the host does: opens orders, takes their payments through the plug-in, and shows
        /// the order, what was printed and the errors as the cashier sees them.
        /// </summary>
        private static void RunHost(string[] args)
        {
            var host = new InMemoryHost();
            // A second argument ending in .json is the settings file, and the steps start after
            // it. Otherwise the plug-in's default path is used and the steps start at index 1.
            var first = args.Length > 1 && args[1].EndsWith(".json") ? 2 : 1;
            // The using statement disposes the plug-in when the steps end. That waits for any
            // running poll and then stops the bucket polling.
            using var plugin = new DejavooPlugin(host, host.Credentials, first == 2 ? args[1] : null);
            var terminal = plugin.TerminalService;
            // The order and payment carry over between steps, so tip and cancel act on the last
            // pay or silent step. Before one of those runs, both are null.
            Order order = null;
            PaymentItem payment = null;
            for (var i = first; i < args.Length; i++)
            {
                Console.WriteLine($"> {args[i]}");
                try
                {
                    switch (args[i])
                    {
                        case "pay":
                            // The ++i consumes the step's argument, so "pay 12.50" counts as one
                            // step.
                            order = host.OpenOrder(Amount(args[++i]));
                            payment = host.AddPayment(order, order.ResultSum);
                            // No view manager is passed, since this host has no cashier screen.
                            host.Pay(payment, context => terminal.Pay(order, payment, context, host, null));
                            break;
                        case "tip":
                            terminal.AdjustTipToPayment(order, payment, Amount(args[++i]), host);
                            break;
                        case "cancel":
                            host.Cancel(order, payment, context => terminal.Cancel(order.Id, payment.Id, context));
                            break;
                        case "settle":
                            terminal.Settle();
                            break;
                        case "silent":
                            order = host.OpenOrder(Amount(args[i + 1]));
                            payment = host.AddPayment(order, order.ResultSum);
                            // Records a payment already taken on the terminal. The amount is the
                            // order sum, the tip and fee come from the next two arguments, and the
                            // payment id doubles as the reference id.
                            terminal.PaySilently(order, payment, new DejavooPayData
                            {
                                Amount = order.ResultSum, PreTips = Amount(args[i + 2]), Fee = Amount(args[i + 3]), ReferenceId = payment.Id.ToString(), CardType = "Visa", Last4 = "1111"
                            });
                            // Skips the three consumed arguments: for "silent 10 2 0.5", i
                            // advances by 3, and the loop's i++ then moves past them.
                            i += 3;
                            Thread.Sleep(TimeSpan.FromSeconds(5));
                            break;
                        case "remote":
                            // The second argument opens the order as a delivery order, which the
                            // plug-in's RemotePay pays from a bucket record.
                            order = host.OpenOrder(Amount(args[++i]), true);
                            Console.WriteLine($"Delivery order {order.Number} is open; the plug-in pays it from a matching record in the bucket.");
                            // Waits up to 60 seconds, checking once a second, and stops early once
                            // the order has a payment. The plug-in's timer polls the bucket on its
                            // own thread meanwhile.
                            for (var second = 0; second < 60 && !order.Payments.Any(); second++)
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(1));
                            }
                            break;
                        default:
                            throw new ArgumentException($"Unknown step '{args[i]}'.");
                    }
                }
                catch (PaymentActionFailedException exception)
                {
                    Console.WriteLine($"Error: {exception.Message}");
                }

                // Runs after every step, failed ones included, so the prints and notifications
                // from a failure are shown too.
                Show(host, order, plugin);
            }
        }

        private static void Show(InMemoryHost host, Order order, DejavooPlugin plugin)
        {
            if (order is not null)
            {
                Console.WriteLine($"Order {order.Number}: {order.ResultSum:0.00}");
                // Lists payments and donations together, each tagged with its kind.
                foreach (var item in order.Payments.Select(item => ("payment", item)).Concat(order.Donations.Select(item => ("donation", item))))
                {
                    Console.WriteLine($"  {item.Item1} {item.item.Type.Name}: {item.item.Sum:0.00}");
                }
                foreach (var line in plugin.ReceiptFooter.GetPaymentInfo(order.Id))
                {
                    Console.WriteLine($"  footer: {line}");
                }
            }
            // Dequeuing means each printed text and notification is shown only once.
            while (host.Printed.TryDequeue(out var text))
            {
                // Indents every line of a multi-line print under its heading.
                Console.WriteLine($"Printed:\n  {text.Replace("\n", "\n  ")}");
            }
            while (host.Notifications.TryDequeue(out var message))
            {
                Console.WriteLine($"Notification: {message}");
            }
        }

        private static DejavooBody Body(string[] args)
        {
            // The optional sixth argument is the tip; without it, the tip is null.
            decimal? tip = args.Length > 5 ? Amount(args[5]) : null;
            // The reference id fills two constructor arguments, and the merchant number is fixed
            // at 1.
            return new DejavooBody(args[1], args[2], Amount(args[3]), args[4], args[4], tip) { MerchantNumber = 1 };
        }

        /// <summary>
        /// With the invariant culture, "12.50" parses as twelve and a half on any machine. A bad
        /// value throws FormatException, which Main reports with the usage text.
        /// </summary>
        private static decimal Amount(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);
    }
}
