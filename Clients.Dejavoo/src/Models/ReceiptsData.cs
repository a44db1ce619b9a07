/*
 * Customer and merchant receipt strings, reached through ResponseData.Receipts.
 */
using Clients.General.Extensions;

namespace Clients.Dejavoo.Models
{
    public class ReceiptsData
    {
        public string Customer { get; set; }

        public string Merchant { get; set; }
    }
}
