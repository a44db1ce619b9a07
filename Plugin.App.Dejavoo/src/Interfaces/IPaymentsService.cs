using Plugin.App.Models;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// The host's payment types the plug-in uses, and the terminal data a payment carries.
    /// </summary>
    public interface IPaymentsService
    {
        IPaymentType GetTipsType();

        IPaymentType GetFeeType();

        IPaymentType GetCardType();

        /// <summary>
        /// Null when the payment carries no terminal data.
        /// </summary>
        DejavooPayData? GetPayData(IPaymentItem payment);
    }
}
