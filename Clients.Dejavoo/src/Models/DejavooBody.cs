/*
 * Request body that PaymentClient posts as JSON for Auth, TipAdjust, Return, Void and Sale.
 */
namespace Clients.Dejavoo.Models
{
    public class DejavooBody
    {
        public decimal Amount { get; set; }

        public decimal? TipAmount { get; set; }

        public string ReferenceId { get; set; }

        public string Tpn { get; set; }

        public string Authkey { get; set; }

        /// <summary>
        /// These defaults hold for both constructors, since the full constructor leaves
        /// MerchantNumber, CaptureSignature, GetExtendedData, PrintReceipt, GetReceipt and
        /// SPInProxyTimeout untouched.
        /// </summary>
        public string PaymentType { get; set; } = "Credit";

        public int MerchantNumber { get; set; }
        
        public string InvoiceNumber { get; set; }

        public bool CaptureSignature { get; set; }

        public bool GetExtendedData { get; set; }

        public string PrintReceipt { get; set; } = "No";

        public string GetReceipt { get; set; } = "No";

        public int SPInProxyTimeout { get; set; } = 720;

        public DejavooBody() { }

        /// <summary>
        /// TipAmount stays null unless given. paymentType defaults to "Credit", the same as the
        /// property default, so omitting it changes nothing.
        /// </summary>
        public DejavooBody(string tpn, string authkey, decimal amount, string referenceId, string invoiceNumber, decimal? tipAmount = null, string paymentType = "Credit")
        {
            Tpn = tpn;
            Authkey = authkey;
            Amount = amount;
            ReferenceId = referenceId;
            InvoiceNumber = invoiceNumber;
            TipAmount = tipAmount;
            PaymentType = paymentType;
        }
    }
}
