using System.Collections.Generic;

namespace Plugin.App.Models
{
    /// <summary>
    /// The plug-in's settings.
    /// </summary>
    public class DejavooConfig
    {
        public List<TerminalConfig> Terminals { get; set; } = new();

        /// <summary>
        /// Seconds to wait after a payment when the order has another one of the same type.
        /// </summary>
        public int TimeBetweenTransactions { get; set; }
    }
}
