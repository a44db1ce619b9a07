/*
 * Body for PaymentClient.GetStatus. It has the fields and defaults of DejavooBody without Amount
 * and TipAmount, and only the implicit parameterless constructor.
 */
namespace Clients.Dejavoo.Models
{
    public class StatusBody
    {
        public string ReferenceId { get; set; }

        public string Tpn { get; set; }

        public string Authkey { get; set; }

        public string PaymentType { get; set; } = "Credit";

        public int MerchantNumber { get; set; }
        
        public string InvoiceNumber { get; set; }

        public bool CaptureSignature { get; set; }

        public bool GetExtendedData { get; set; }

        public string PrintReceipt { get; set; } = "No";

        public string GetReceipt { get; set; } = "No";

        public int SPInProxyTimeout { get; set; } = 720;
    }
}
