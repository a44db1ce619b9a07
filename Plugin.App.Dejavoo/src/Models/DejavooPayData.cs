using Clients.Dejavoo.Models;

namespace Plugin.App.Models
{
    /// <summary>
    /// What the terminal answered for one payment, kept on the payment and its donations as JSON.
    /// </summary>
    public class DejavooPayData
    {
        public decimal Amount { get; set; }

        public decimal Fee { get; set; }

        public decimal PreTips { get; set; }

        public string Last4 { get; set; }

        public string CardType { get; set; }

        public string AuthCode { get; set; }

        public string BatchNumber { get; set; }

        public string PaymentType { get; set; }

        public string ReferenceId { get; set; }

        public string TransactionNumber { get; set; }

        /// <summary>
        /// The sale body, so that a return or tip adjustment addresses the same transaction.
        /// </summary>
        public DejavooBody CreateBody { get; set; }
    }
}
