/*
 * GetStatusList reply: Transactions holds each listed transaction as a ResponseData, and
 * GeneralResponse holds the outcome of the list request itself.
 */
namespace Clients.Dejavoo.Models
{
    public class StatusListResponseData
    {
        public ResponseData[] Transactions { get; set; }
        public GeneralData GeneralResponse { get; set; }
    }
}
