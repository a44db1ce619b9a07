/*
 * Reply shape of Auth, TipAdjust, Return, Void, Sale, GetStatus and TerminalStatus, and the
 * element type of StatusListResponseData.Transactions.
 */
namespace Clients.Dejavoo.Models
{
    public class ResponseData
    {
        public string PaymentType { get; set; }

        public string AuthCode { get; set; }

        public string ReferenceId { get; set; }

        public string InvoiceNumber { get; set; }

        public string SerialNumber { get; set; }

        public string BatchNumber { get; set; }

        public string TransactionNumber { get; set; }

        public string Signature { get; set; }

        public string IPosToken { get; set; }

        public string RRN { get; set; }

        public bool Voided { get; set; }

        /// <summary>
        /// These nested objects stay null when the reply omits them, so check them before
        /// dereferencing.
        /// </summary>
        public AmountsData Amounts { get; set; }

        public GeneralData GeneralResponse { get; set; }

        public CardData CardData { get; set; }

        public EmvData EmvData { get; set; }

        public ReceiptsData Receipts { get; set; }
    }
}
