using Clients.Dejavoo.Models;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Prints on the host's receipt printer.
    /// </summary>
    public interface IPrintService
    {
        void PrintInfo(string message);

        /// <summary>
        /// Prints the message with the gateway's answer, which may be null.
        /// </summary>
        void PrintResponseData(ResponseData? responseData, string message);

        /// <summary>
        /// Prints the card slip; a failure is logged, not thrown.
        /// </summary>
        void TryPrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData);
    }
}
