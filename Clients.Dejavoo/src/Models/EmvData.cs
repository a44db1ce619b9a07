/*
 * Chip-transaction fields of a payment reply, reached through ResponseData.EmvData and all kept as
 * strings.
 */
namespace Clients.Dejavoo.Models
{
    public class EmvData
    {
        public string ApplicationName { get; set; }
        
        public string AID { get; set; }
        
        public string TVR { get; set; }
        
        public string TSI { get; set; }
        public string IAD { get; set; }
        
        public string ARC { get; set; }
    }
}
