using System;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Card payments of the host's orders on the payment terminals.
    /// </summary>
    public interface ITerminalService
    {
        /// <summary>
        /// Pays open delivery orders from the payment records in the storage bucket.
        /// </summary>
        void RemotePay(IOperationService operationService);

        /// <summary>
        /// Closes the open batch of every configured terminal.
        /// </summary>
        void Settle();

        /// <summary>
        /// Takes the payment on the main terminal.
        /// </summary>
        DejavooPayData Pay(IOrder order, IPaymentItem payment, IPaymentDataContext context,
                           IOperationService operationService, IViewManager viewManager);

        /// <summary>
        /// Records a payment that was already taken on the terminal.
        /// </summary>
        void PaySilently(IOrder order, IPaymentItem paymentItem, DejavooPayData customData);

        /// <summary>
        /// Returns a paid card payment on the terminal.
        /// </summary>
        void Cancel(Guid? orderId, Guid paymentId, IPaymentDataContext context);

        /// <summary>
        /// Changes the tip of a paid card payment.
        /// </summary>
        void AdjustTipToPayment(IOrder order, IPaymentItem payment, decimal tip, IOperationService operationService);
    }
}
