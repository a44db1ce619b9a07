/*
 * Turns messages and payment data into plain text and hands each one to the host's PrintText. The
 * two message methods let a print failure reach their caller. The receipt method catches the
 * failure and logs it instead, so the caller carries on.
 */
using System;
using Clients.Dejavoo.Models;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.App.Services
{
    /// <inheritdoc cref = "IPrintService" />
    public class PrintService : IPrintService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;

        public PrintService(ILogger logger, IOperationService operationService)
        {
            _logger = logger;
            _operationService = operationService;
        }

        public void PrintInfo(string message)
        {
            _operationService.PrintText(message);
        }

        public void PrintResponseData(ResponseData? responseData, string message)
        {
            var generalResponse = responseData?.GeneralResponse;
            // With a gateway answer, a status line follows the message. TrimEnd drops the trailing
            // space that an empty or null DetailedMessage would leave.
            _operationService.PrintText(generalResponse is null
                ? message
                : $"{message}\nGateway: {generalResponse.StatusCode} {generalResponse.Message} {generalResponse.DetailedMessage}".TrimEnd());
        }

        public void TryPrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            try
            {
                // Every amount is printed with two decimals, so a tip of 2.5 prints as 2.50, and
                // the lines are joined with newlines.
                _operationService.PrintText(string.Join("\n",
                    $"Order {order.Number}",
                    $"{payData.PaymentType} {payData.CardType} **** {payData.Last4}",
                    $"Amount {payData.Amount:0.00}",
                    $"Tip {payData.PreTips:0.00}",
                    $"Fee {payData.Fee:0.00}",
                    $"Auth code {payData.AuthCode}",
                    $"Transaction {payData.TransactionNumber}, batch {payData.BatchNumber}",
                    $"Reference {payData.ReferenceId}"));
            }
            catch (Exception exception)
            {
                // The failure is logged at error level with the payment id, and nothing is
                // rethrown.
                _logger.Error(exception, "The receipt of payment {PaymentId} was not printed: {Error}", payment.Id, exception.Message);
            }
        }
    }
}
