using System.Collections.Generic;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this list starts empty and collects only the
    /// events of the test that runs.
    /// </summary>
    public class LoggingTests : ILogEventSink
    {
        private readonly List<LogEvent> _events = new();

        void ILogEventSink.Emit(LogEvent logEvent) => _events.Add(logEvent);

        [Fact]
        public void FailedCallsAreErrorsUnlessKeptFromSentry()
        {
            // The client logs through this class, so the test can read the level of each event.
            var logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
            // Nothing is expected to listen on port 9 of the loopback address, so every call fails
            // and is logged.
            var client = new PaymentClient(new DejavooClientConfig { Server = "http://127.0.0.1:9/" }, logger);

            client.Sale(new DejavooBody());
            // A failed Sale is logged as a warning but a failed Auth as an error. Only the last
            // event of each call is checked.
            Assert.Equal(LogEventLevel.Warning, _events[_events.Count - 1].Level);

            client.Auth(new DejavooBody());
            Assert.Equal(LogEventLevel.Error, _events[_events.Count - 1].Level);
        }
    }
}
