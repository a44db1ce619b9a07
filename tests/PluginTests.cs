using System;
using System.IO;
using System.Threading;
using Clients.Dejavoo.Models;
using Newtonsoft.Json;
using Plugin.App;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Stubs.Host;

namespace Tests
{
    /// <summary>
    /// The plug-in started in an in-memory host, with the shipped settings pointed at a fresh gateway
    /// and at a bucket of its own, polled every second.
    /// </summary>
    public abstract class PluginTests : GatewayTests
    {
        protected readonly InMemoryHost Host = new();
        protected readonly DejavooPlugin Plugin;
        protected readonly string BucketName = "b" + Guid.NewGuid().ToString("N");
        private readonly string _settingsPath = Path.GetTempFileName();

        protected PluginTests()
        {
            Configure(_ => { });
            Plugin = new DejavooPlugin(Host, Host.Credentials, _settingsPath);
        }

        /// <summary>
        /// Rewrites the settings file, which the plug-in reads on each use.
        /// </summary>
        protected void Configure(Action<DejavooConfig> change)
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            var config = new BaseConfigurationService<DejavooConfig>(shipped).Get();
            config.Server = Url;
            config.AwsSettings.BucketName = BucketName;
            config.RemotePayInterval = 1;
            change(config);
            File.WriteAllText(_settingsPath, config.ToJson(Formatting.Indented));
        }

        protected (Order Order, PaymentItem Payment) Pay(decimal sum)
        {
            var order = Host.OpenOrder(sum);
            var payment = Host.AddPayment(order, sum);
            Host.Pay(payment, context => Plugin.TerminalService.Pay(order, payment, context, Host, null));
            return (order, payment);
        }

        /// <summary>
        /// What the gateway recorded for the terminal.
        /// </summary>
        protected ResponseData[] Transactions(string tpn = "1111")
        {
            return Client.GetStatusList(new StatusListBody { Tpn = tpn, TransactionFromIndex = 1, TransactionToIndex = 100 }).Data.Transactions;
        }

        /// <summary>
        /// Waits up to 20 seconds for what the plug-in does on its own threads.
        /// </summary>
        protected static void WaitFor(Func<bool> condition)
        {
            for (var attempt = 0; attempt < 100 && !condition(); attempt++)
            {
                Thread.Sleep(200);
            }
        }

        public override void Dispose()
        {
            Plugin.Dispose();
            File.Delete(_settingsPath);
            base.Dispose();
        }
    }
}
