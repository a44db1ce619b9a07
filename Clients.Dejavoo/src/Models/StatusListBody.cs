/*
 * Body for PaymentClient.GetStatusList. The two indexes bound the transactions requested, and
 * PaymentType and SPInProxyTimeout default as in DejavooBody.
 */
namespace Clients.Dejavoo.Models
{
    public class StatusListBody
    {
        public int TransactionFromIndex { get; set; }
        
        public int TransactionToIndex { get; set; }
        
        public string Tpn { get; set; }
        
        public string Authkey { get; set; }
        
        public string PaymentType { get; set; } = "Credit";
        
        public int SPInProxyTimeout { get; set; } = 720;
    }
}
