/*
 * Decimal amount fields of a payment reply, reached through ResponseData.Amounts.
 */
using Clients.General.Extensions;

namespace Clients.Dejavoo.Models
{
    public class AmountsData
    {
        public decimal TotalAmount { get; set; }

        public decimal Amount { get; set; }

        public decimal TipAmount { get; set; }

        public decimal FeeAmount { get; set; }

        public decimal TaxAmount { get; set; }
    }
}
