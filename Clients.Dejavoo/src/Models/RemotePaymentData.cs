/*
 * Transaction record that RemotePaymentClient.GetPayments reads from one JSON object in S3. The
 * money fields here are ints, unlike the decimals of AmountsData.
 */
using System;
using Newtonsoft.Json;

namespace Clients.Dejavoo.Models
{
    public sealed class RemotePaymentData
    {
        public string Id { get; set; }

        public string Number { get; set; }

        public string InvoiceNumber { get; set; }

        public string BatchNumber { get; set; }

        public DateTimeOffset DateTime { get; set; }

        public int TotalAmount { get; set; }

        public int Amount { get; set; }

        public int Status { get; set; }

        public string CardHolder { get; set; }

        public string CardNumber { get; set; }

        public string CardTypeName { get; set; }

        public string TransactionTypeName { get; set; }

        public int SurchargeAmount { get; set; }

        public int TipAmount { get; set; }

        public string ExternalVoucherId { get; set; }

        public string ClerkId { get; set; }

        public string TypeTransaction { get; set; }

        public string TerminalId { get; set; }

        /// <summary>
        /// The JSON field is named TPN, not Tpn.
        /// </summary>
        [JsonProperty("TPN")]
        public string Tpn { get; set; }

        public string MerchantName { get; set; }

        public string AprovalCode { get; set; }

        /// <summary>
        /// GetPayments overwrites ReferenceId with Id right after deserializing, and InvoiceNumber
        /// with ClerkId.
        /// </summary>
        public string ReferenceId { get; set; }

        /// <summary>
        /// Set by GetPayments to the S3 key the record was read from.
        /// </summary>
        public string FileKey { get; set; }
    }
}
