using System;
using System.Net;
using System.Net.Sockets;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models.Configs;
using Serilog;
using Stubs.Gateway;

namespace Tests
{
    /// <summary>
    /// Starts a fresh payment gateway stand-in on a free loopback port for each test, and a client of it.
    /// </summary>
    public abstract class GatewayTests : IDisposable
    {
        protected readonly string Url;
        protected readonly GatewayServer Gateway;
        protected readonly PaymentClient Client;

        protected GatewayTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            Gateway = new GatewayServer(Url);
            Client = new PaymentClient(new DejavooClientConfig { Server = Url }, Log.Logger);
        }

        public virtual void Dispose() => Gateway.Dispose();
    }
}
