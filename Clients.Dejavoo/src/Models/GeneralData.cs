/*
 * Outcome codes and messages shared by ResponseData, SettleResponseData and
 * StatusListResponseData; every code is a string, not a number.
 */
namespace Clients.Dejavoo.Models
{
    public class GeneralData
    {
        public string HostResponseCode { get; set; }

        public string HostResponseMessage { get; set; }

        public string ResultCode { get; set; }

        public string StatusCode { get; set; }
        
        public string Message { get; set; }

        public string DetailedMessage { get; set; }
    }
}
