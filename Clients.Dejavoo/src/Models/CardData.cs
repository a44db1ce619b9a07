/*
 * Card details of a payment reply, reached through ResponseData.CardData; every value, including
 * the digit and expiry fields, is a string.
 */
namespace Clients.Dejavoo.Models
{
    public class CardData
    {
        public string CardType { get; set; }
        
        public string EntryType { get; set; }
        
        public string Last4 { get; set; }
        
        public string First4 { get; set; }
        
        public string ExpirationDate { get; set; }
        
        public string Name { get; set; }
    }
}
