using System.Collections.Generic;
using Clients.Dejavoo.Models.Configs;

namespace Plugin.App.Models
{
    /// <summary>
    /// The plug-in's settings; Server is the payment gateway's address.
    /// </summary>
    public class DejavooConfig : DejavooClientConfig
    {
        public List<TerminalConfig> Terminals { get; set; } = new();

        /// <summary>
        /// Seconds to wait after a payment when the order has another one of the same type.
        /// </summary>
        public int TimeBetweenTransactions { get; set; }

        /// <summary>
        /// Names of the host's payment types for card payments, tips and fees.
        /// </summary>
        public string CardPaymentTypeName { get; set; }

        public string TipPaymentTypeName { get; set; }

        public string FeePaymentTypeName { get; set; }

        /// <summary>
        /// The storage bucket that holds remote payment records.
        /// </summary>
        public AwsSettings AwsSettings { get; set; } = new();

        /// <summary>
        /// Seconds between two polls of the storage bucket.
        /// </summary>
        public int RemotePayInterval { get; set; } = 60;
    }
}
