using System;
using Plugin.App.Models;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Payment info for the order's receipt footer.
    /// </summary>
    public interface IReceiptFooterStorageService
    {
        void AddPaymentInfo(Guid orderId, IPaymentItem payment, DejavooPayData payData);

        void RemovePaymentInfo(Guid paymentId);
    }
}
