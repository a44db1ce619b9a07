/*
 * Terminal status contract; the server address is passed with each call.
 */
using Clients.Dejavoo.Models;
using RestSharp;

namespace Clients.Dejavoo.Interfaces
{
    public interface ICommonClient
    {
        RestResponse<ResponseData> TerminalStatus(string server, string authKey, string tpn);
    }
}
