using System;
using System.IO;
using System.Threading;
using Autofac;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.App.Services.Dejavoo;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App
{
    /// <summary>
    /// The plug-in's start: the host creates it with its operation service and credentials, and
    /// takes payments through <see cref="TerminalService"/>. It runs RemotePay at once and then
    /// every RemotePayInterval seconds. Disposing it stops that and releases what it built.
    /// </summary>
    public sealed class DejavooPlugin : IDisposable
    {
        private readonly IContainer _container;
        private readonly TimeSpan _remotePayInterval;
        private readonly object _remotePayLock = new();
        private readonly Timer _remotePayTimer;
        private bool _disposed;

        /// <param name="settingsPath">The JSON settings file; by default settings.json beside the plug-in,
        /// where it was loaded from, even when the host runs a shadow copy of it.</param>
        public DejavooPlugin(IOperationService operationService, ICredentials credentials, string? settingsPath = null)
        {
            var configurationService = new BaseConfigurationService<DejavooConfig>(
                settingsPath ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(DejavooPlugin).Assembly.CodeBase).LocalPath), "settings.json"));

            var builder = new ContainerBuilder();
            builder.RegisterInstance(Log.Logger).As<ILogger>().ExternallyOwned();
            builder.RegisterInstance(operationService).ExternallyOwned();
            builder.RegisterInstance(credentials).ExternallyOwned();
            builder.RegisterInstance(configurationService);
            var config = configurationService.Get();
            _remotePayInterval = TimeSpan.FromSeconds(config.RemotePayInterval);
            builder.RegisterInstance(config).As<DejavooClientConfig>();
            builder.RegisterType<CachingService>().As<IAppCache>().SingleInstance();
            builder.RegisterType<PaymentClient>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<RemotePaymentClient>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<PaymentsService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<PrintService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<RemotePaymentService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<ReceiptFooterStorageService>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<UserCredentialsService>().AsImplementedInterfaces().SingleInstance();
            // One instance for the plug-in's life, so that it remembers the reference ids it sent.
            builder.RegisterType<TerminalService>().AsImplementedInterfaces().SingleInstance();
            _container = builder.Build();

            TerminalService = _container.Resolve<ITerminalService>();
            ReceiptFooter = _container.Resolve<ReceiptFooterStorageService>();

            // The next poll is set only when one ends, so two never overlap.
            lock (_remotePayLock)
            {
                _remotePayTimer = new Timer(_ => RemotePay(operationService), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        public ITerminalService TerminalService { get; }

        /// <summary>
        /// The payment info for each order's receipt footer.
        /// </summary>
        public ReceiptFooterStorageService ReceiptFooter { get; }

        /// <summary>
        /// Waits for a running poll to end.
        /// </summary>
        public void Dispose()
        {
            lock (_remotePayLock)
            {
                _disposed = true;
                _remotePayTimer.Dispose();
            }
            _container.Dispose();
        }

        private void RemotePay(IOperationService operationService)
        {
            lock (_remotePayLock)
            {
                if (_disposed)
                {
                    return;
                }

                try
                {
                    TerminalService.RemotePay(operationService);
                }
                catch (Exception exception)
                {
                    _container.Resolve<ILogger>().Error(exception, "[DejavooTerminal][{Method}] {Error}", nameof(RemotePay), exception.Message);
                }

                _remotePayTimer.Change(_remotePayInterval, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
