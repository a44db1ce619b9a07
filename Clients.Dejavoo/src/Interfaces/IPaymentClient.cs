/*
 * Declares the gateway calls as synchronous methods, each taking one request body and returning
 * the RestSharp response with its typed data. Settle, GetStatusList and GetStatus take their own
 * body types, and the other five share DejavooBody.
 */
using Clients.Dejavoo.Models;
using RestSharp;

namespace Clients.Dejavoo.Interfaces
{
    /// <summary>
    /// Payment, settlement and status requests to the payment gateway.
    /// </summary>
    public interface IPaymentClient
    {
        RestResponse<SettleResponseData> Settle(SettleBody body);

        RestResponse<ResponseData> Auth(DejavooBody body);

        RestResponse<ResponseData> TipAdjust(DejavooBody body);

        RestResponse<ResponseData> Return(DejavooBody body);

        RestResponse<ResponseData> Void(DejavooBody body);

        RestResponse<ResponseData> Sale(DejavooBody body);

        RestResponse<StatusListResponseData> GetStatusList(StatusListBody body);

        RestResponse<ResponseData> GetStatus(StatusBody body);
    }
}
