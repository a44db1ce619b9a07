/*
 * Keeps one footer line per payment in memory, keyed by payment id, so adding twice for one
 * payment replaces its line and removing it drops the line. GetPaymentInfo gathers one order's
 * lines by scanning every entry.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Services
{
    /// <inheritdoc cref = "IReceiptFooterStorageService" />
    public class ReceiptFooterStorageService : IReceiptFooterStorageService
    {
        private readonly ConcurrentDictionary<Guid, (Guid OrderId, string Info)> _paymentInfos = new();

        public void AddPaymentInfo(Guid orderId, IPaymentItem payment, DejavooPayData payData)
        {
            // The printed total adds the tip and the fee to the amount: an amount of 20, a tip of
            // 3 and a fee of 0.60 print as 23.60.
            _paymentInfos[payment.Id] = (orderId, $"{payData.CardType} **** {payData.Last4}: {payData.Amount + payData.PreTips + payData.Fee:0.00}, auth code {payData.AuthCode}");
        }

        public void RemovePaymentInfo(Guid paymentId)
        {
            _paymentInfos.TryRemove(paymentId, out _);
        }

        /// <summary>
        /// The footer lines for the order's receipt.
        /// </summary>
        public string[] GetPaymentInfo(Guid orderId)
        {
            return _paymentInfos.Values.Where(item => item.OrderId == orderId).Select(item => item.Info).ToArray();
        }
    }
}
