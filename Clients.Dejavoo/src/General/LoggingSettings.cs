using Clients.General.Enums;

namespace Clients.General.Settings
{
    /// <summary>
    /// How one request is logged.
    /// </summary>
    public class LoggingSettings
    {
        public HandlingType SentryHandling { get; set; }
    }
}
