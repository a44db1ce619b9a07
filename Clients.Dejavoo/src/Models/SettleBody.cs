/*
 * Body for PaymentClient.Settle; SettlementType defaults to "Close" and SPInProxyTimeout to 720.
 */
namespace Clients.Dejavoo.Models
{
    public class SettleBody
    {
        public string ReferenceId { get; set; }
        
        public string Tpn { get; set; }
        
        public string Authkey { get; set; }
        
        /// <summary>
        /// GetReceipt is a bool here, whereas DejavooBody and StatusBody use the string "No".
        /// </summary>
        public bool GetReceipt { get; set; }
        
        public string SettlementType { get; set; } = "Close";
        
        public int SPInProxyTimeout { get; set; } = 720;
    }
}
