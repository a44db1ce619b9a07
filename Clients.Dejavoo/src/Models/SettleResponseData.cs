/*
 * Settle reply; only GeneralResponse is read from it.
 */
namespace Clients.Dejavoo.Models
{
    public class SettleResponseData
    {
        public GeneralData GeneralResponse { get; set; }
    }
}
