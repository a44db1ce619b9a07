/*
 * Takes card payments for orders on a payment terminal. It sends Sale requests, polls the terminal
 * for status, sends Returns and tip adjustments, and closes batches. It then copies the terminal's
 * tip and fee amounts onto the order as donations. Pay starts a Sale, or re-queries a reference
 * that was already sent, then falls back to retried status polling, and stores the resulting
 * DejavooPayData as the payment's custom data. Cancel and AdjustTipToPayment later read that data
 * back and reuse its CreateBody. RemotePay matches unhandled remote payment records to unpaid
 * delivery orders and adds the card payment and donations itself.
 */
using Autofac.Features.OwnedInstances;
using Clients.Dejavoo;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services.Dejavoo;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using RestSharp;
using RetryPolicy = Polly.Retry.RetryPolicy;

namespace Plugin.App.Services.Dejavoo
{
    /// <inheritdoc cref = "ITerminalService" />
    public class TerminalService : ITerminalService
    {
        /// <summary>
        /// PaySilently compares the fee against this zero value, so only a positive fee adds a fee
        /// donation.
        /// </summary>
        private const decimal DefaultFeeAmount = 0;
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IPaymentClient _paymentClient;
        private readonly ICredentials _credentials;
        private readonly IPaymentsService _paymentsTypeService;
        private readonly IPrintService _printService;
        private readonly IRemotePaymentService _remotePaymentService;
        private readonly IReceiptFooterStorageService _footerStorageService;
        private readonly IUserCredentialsService _userCredentialsService;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;
        /// <summary>
        /// Holds reference ids for which this instance has already sent a Sale.
        /// GetCreateBodyAndSale checks it so that a repeated Pay for the same payment asks for
        /// status before charging again. Entries are appended on every Sale sent, so one id can
        /// appear more than once.
        /// </summary>
        private readonly List<string> _sendedReferenceIds;

        /// <summary>
        /// Creates the instance of the <see cref="TerminalService"/> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="credentials">Credentials.</param>
        /// <param name="operationService">Operation service.</param>
        /// <param name="paymentClient">Payment client.</param>
        /// <param name="paymentsTypeService">Payment type service.</param>
        /// <param name="printService">Print service.</param>
        /// <param name="remotePaymentService">Remote payment service.</param>
        /// <param name="footerStorageService">Receipt footer storage.</param>
        /// <param name="userCredentialsService"> Access to user credentials </param>
        /// <param name="configurationService">Configuration service.</param>
        public TerminalService(ILogger logger, ICredentials credentials, IOperationService operationService,
                               IPaymentClient paymentClient, IPaymentsService paymentsTypeService, IPrintService printService,
                               IRemotePaymentService remotePaymentService, IReceiptFooterStorageService footerStorageService,
                               IUserCredentialsService userCredentialsService,
                               BaseConfigurationService<DejavooConfig> configurationService)
        {
            _logger = logger;
            _operationService = operationService;
            _paymentClient = paymentClient;
            _credentials = credentials;
            _paymentsTypeService = paymentsTypeService;
            _printService = printService;
            _remotePaymentService = remotePaymentService;
            _footerStorageService = footerStorageService;
            _configurationService = configurationService;
            _userCredentialsService = userCredentialsService;
            // Starts empty, so the first Pay for any reference id goes straight to a Sale request.
            _sendedReferenceIds = new();
        }

        /// <summary>
        /// Applies remote payment records to matching delivery orders. The operationService
        /// argument does the order edits, while the injected _operationService supplies the order
        /// list and the notification message.
        /// </summary>
        public void RemotePay(IOperationService operationService)
        {
            // Both types are resolved once per call. If either is null, each UpdateDonation call
            // below throws whatever the amount, because both its add path and its delete path
            // check the type.
            var tipDonationType = _paymentsTypeService.GetTipsType();
            var feeDonationType = _paymentsTypeService.GetFeeType();
            // The main terminal may be absent. In that case the create body is built from the
            // record's own Tpn with an empty auth key.
            var masterTerminal = _configurationService.Get().Terminals.FirstOrDefault(item => item.IsMain);
            var paymentType = _paymentsTypeService.GetCardType();
            // Only records with Status 1 are considered. A null result from the service becomes an
            // empty sequence, so no order is processed.
            IEnumerable<RemotePaymentData> remotePaymentDatas = _remotePaymentService.GetUnhandledRemotePayments()?.Where(item => item.Status == 1) ?? Enumerable.Empty<RemotePaymentData>();
            // Candidate orders have a positive sum and no payments yet, and their status is below
            // Closed. That comparison uses the enum's underlying order.
            var orders = _operationService.GetDeliveryOrders(false)
                .Where(item => item.ResultSum > 0)
                .Where(item => !item.Payments.Any())
                .Where(item => item.Status < OrderStatus.Closed);
            // Pairs every candidate order with every record and keeps a pair when the order number
            // as text equals InvoiceNumber and the order sum equals the record amount in cents
            // divided by 100. For example, Amount 1250 matches ResultSum 12.50.
            var selectedOrders = orders.SelectMany(order => remotePaymentDatas.Select(data => (Order: order, PaymentData: data)))
                .Where(item => item.Order.Number.ToString() == item.PaymentData.InvoiceNumber)
                .Where(item => item.Order.ResultSum == (decimal)item.PaymentData.Amount / 100);
            foreach (var item in selectedOrders)
            {
                var order = item.Order;
                var remotePayData = item.PaymentData;
                // Set only after AddPreliminaryPaymentItem returns; the catch block reads it to
                // choose between skipping and marking the record failed.
                var paymentAdded = false;

                try
                {
                    // Record amounts are in cents: SurchargeAmount 150 becomes a fee of 1.50, and
                    // TipAmount 300 becomes a tip of 3.00.
                    var amount = (decimal)remotePayData.Amount / 100;
                    var surchargeAmount = (decimal)remotePayData.SurchargeAmount / 100;
                    var tipAmount = (decimal)remotePayData.TipAmount / 100;
                    _logger.Information("[AWS S3] Transaction {Key} was found for delivery order {OrderNumber}:{OrderId}", remotePayData.FileKey, order.Number, order.Id);
                    // The create body is kept inside the pay data so that Cancel can later send a
                    // Return for this transaction and AdjustTipToPayment can send a tip
                    // adjustment.
                    DejavooBody? createBody = null;
                    if (masterTerminal is null)
                    {
                         createBody = new DejavooBody(remotePayData.Tpn, string.Empty, amount, remotePayData.ReferenceId, order.Number.ToString(), null, "Credit") { MerchantNumber = 1 };
                    }
                    else
                    {
                         createBody = new DejavooBody(masterTerminal.Tpn, masterTerminal.AuthKey, amount, remotePayData.ReferenceId, order.Number.ToString(), null, "Credit") { MerchantNumber = masterTerminal.MerchantNumber };
                    }

                    // Has the same shape as the object GetDejavooPayDataOrThrow builds from a live
                    // terminal response. This lets the cancel, tip and receipt code read remote
                    // and in-store payments the same way.
                    var customData = new DejavooPayData
                    {
                        Amount = amount,
                        Fee = surchargeAmount,
                        PreTips = tipAmount,
                        Last4 = remotePayData.CardNumber,
                        CardType = remotePayData.CardTypeName,
                        AuthCode = remotePayData.AprovalCode,
                        BatchNumber = remotePayData.BatchNumber,
                        PaymentType = remotePayData.TransactionTypeName,
                        ReferenceId = remotePayData.ReferenceId,
                        TransactionNumber = remotePayData.Number,
                        CreateBody = createBody
                    };
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Number:{Number}", nameof(RemotePay), order.Number);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] ResultSum:{ResultSum}", nameof(RemotePay), order.ResultSum);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Amount:{Amount}", nameof(RemotePay), customData.Amount);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Tip:{Tip}", nameof(RemotePay), customData.PreTips);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Fee:{Fee}", nameof(RemotePay), customData.Fee);
                    var additionalData = new ExternalPaymentItemAdditionalData
                    {
                        CustomData = customData.ToJson(Formatting.Indented)
                    };
                    // Re-reads the order by id so the edit targets its current state rather than
                    // the snapshot that was matched above.
                    order = operationService.GetDeliveryOrderById(order.Id);
                    // Only the base amount becomes the card payment; the tip and the fee are added
                    // as separate donations just below.
                    operationService.AddPreliminaryPaymentItem(amount, additionalData, paymentType, order, _credentials);
                    paymentAdded = true;
                    // With a zero amount, UpdateDonation deletes donations that carry this
                    // reference id instead of adding one.
                    UpdateDonation(operationService, order, tipDonationType, customData, tipAmount);
                    UpdateDonation(operationService, order, feeDonationType, customData, surchargeAmount);
                    // The record is marked successful only after the payment and both donation
                    // steps succeed. Any later exception reaches the catch block, which marks it
                    // failed because paymentAdded is then true.
                    _remotePaymentService.MarkAsSuccessful(remotePayData);
                    _operationService.AddNotificationMessage($"CARD: {amount} USD, TIP: {tipAmount} USD, FEE: {surchargeAmount} USD were added to order {order.Number}.");
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] {@Data}", nameof(RemotePay), customData);
                }
                catch (Exception ex)
                {
                    // Before the card payment is added, these errors leave the record unmarked, so a
                    // later call can pick it up again. After it, the order has a payment and no
                    // later call would match it, so the record is marked failed below.
                    if (!paymentAdded
                        && (ex is EntityAlreadyInUseException
                        || ex is EntityModifiedException
                        || ex is EntityNotFoundException))
                    {
                        _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Delivery order {Number}:{Id} was not processed due to error: {Error}", nameof(RemotePay), order.Number, order.Id, ex.Message);
                        continue;
                    }
                    _logger.Error(ex, "[AWS S3] [DejavooTerminal][{Method}] {Error}", nameof(RemotePay), ex.Message);
                    // The failure reason saved with the record holds the exception message
                    // followed by its stack trace.
                    _remotePaymentService.MarkAsFailed(remotePayData, "Message:" + ex.Message + "\n" +
                                                                       "StackTrace:" + ex.StackTrace);
                    continue;
                }
            }
        }

        /// <inheritdoc />
        public void Settle()
        {
            // Sends one Close settlement per configured terminal, each with a fresh GUID reference
            // id. Responses are discarded, and an exception from one terminal stops the loop
            // before the remaining terminals.
            foreach (var terminal in _configurationService.Get().Terminals)
            {
                var data = new SettleBody
                {
                    Authkey = terminal.AuthKey,
                    Tpn = terminal.Tpn,
                    ReferenceId = Guid.NewGuid().ToString(),
                    SettlementType = "Close"
                };
                _paymentClient.Settle(data);
            }
        }

        /// <inheritdoc />
        public DejavooPayData Pay(IOrder order, IPaymentItem payment, IPaymentDataContext context,
                                  IOperationService operationService, IViewManager viewManager)
        {
            // If the payment already carries terminal pay data, that data is returned without
            // contacting the terminal, so a repeated call does not charge the card again.
            var res = _paymentsTypeService.GetPayData(payment);
            if (res is not null)
            {
                _logger.Information("[DEBUG][{ActionName}] Payment has already been made at the terminal:{@PayData}", nameof(Pay), res);
                return res;
            }

            // Only the terminal flagged IsMain takes the payment; with none configured, the
            // cashier is told and the payment action fails.
            var terminal = _configurationService.Get().Terminals.FirstOrDefault(item => item.IsMain);
            if (terminal is null)
            {
                const string message = "The payment terminal is not configured.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            _logger.Information("[DEBUG][{ActionName}] Terminal selected for payment: Tpn={Tpn}, MerchantNumber={MerchantNumber}", nameof(Pay), terminal.Tpn, terminal.MerchantNumber);

            var tpn = terminal.Tpn;
            var authkey = terminal.AuthKey;
            var merchantNumber = terminal.MerchantNumber;
            var orderNumber = order.Number.ToString();
            // The payment's own id is the reference id. Repeated Pay calls for the same payment
            // therefore share it, which is what lets GetCreateBodyAndSale find an earlier Sale.
            var referenceId = payment.Id.ToString();
            var amount = payment.Sum;

            // Either sends a new Sale or returns a status response for a Sale this instance
            // already sent with the same reference id.
            var (createBody, response) = GetCreateBodyAndSale(tpn, authkey, merchantNumber, orderNumber, referenceId, amount);

            DejavooPayData? payData = null;
            // A failed immediate Sale response is not final, because the terminal may still finish
            // the transaction. So the error is only logged, and the outcome is taken from status
            // polling below. A partial approval ("0001") is final: its Return has already been
            // sent, so the error propagates and no second Return follows.
            try
            {
                payData = GetDejavooPayDataOrThrow(createBody, response);
            }
            catch (Exception ex) when (response.Data?.GeneralResponse?.StatusCode != "0001")
            {
                _logger.Information("Payment failed as part of a Sail request: {Message}", ex.Message);
            }
            if (payData is null)
            {
                // Polls status with the same reference id so it reports the transaction the Sale
                // started. The second GetDejavooPayDataOrThrow call lets any failure propagate and
                // end Pay.
                response = WaitSaleResult(tpn, authkey, merchantNumber, referenceId);
                payData = GetDejavooPayDataOrThrow(createBody, response);
            }
            else
            {
                _logger.Information("The payment was successfully completed as part of a Sail request.");
            }

            // This JSON is what Cancel later deserialises to build its Return request.
            context.SetCustomData(payData.ToJson(Formatting.Indented));

            var tipPaymentType = _paymentsTypeService.GetTipsType();
            // The tip comes from the final response and the fee from the pay data. A zero value
            // removes any earlier donation with this reference id instead of adding one.
            UpdateDonation(operationService, order, tipPaymentType, payData, response.Data?.Amounts?.TipAmount ?? 0, viewManager);

            var feePaymentType = _paymentsTypeService.GetFeeType();
            UpdateDonation(operationService, order, feePaymentType, payData, payData.Fee, viewManager);

            // True when the order already holds another payment of the same type. The calling
            // thread then sleeps TimeBetweenTransactions seconds before the next transaction can
            // start.
            if(CheckCombinedPayment(order, payment))
            {
                _logger.Information("[DejavooTerminal][{Method}] There is more than one dejavoo payment. Added a wait for the current operation to complete.", nameof(Pay));

                var timeBetweenTransactions = _configurationService.Get().TimeBetweenTransactions;
                Thread.Sleep(TimeSpan.FromSeconds(timeBetweenTransactions));
            }

            // Footer info and the receipt are handled only after both donation updates succeed, so
            // a donation failure leaves the payment without either.
            _footerStorageService.AddPaymentInfo(order.Id, payment, payData);
            _printService.TryPrintPaymentReceipt(order, payment, payData);
            _logger.Information("[DejavooTerminal][{Method}] {@Data}", nameof(Pay), payData);
            return payData;
        }

        /// <summary>
        /// Records footer info at once. Then, on a thread-pool task after a fixed 4-second delay,
        /// it adds the tip and fee donations and prints the receipt, using the injected operation
        /// service. Zero amounts are skipped, so unlike UpdateDonation nothing is deleted. Errors
        /// are only logged and never reach the caller.
        /// </summary>
        public void PaySilently(IOrder order, IPaymentItem paymentItem, DejavooPayData customData)
        {
            _footerStorageService.AddPaymentInfo(order.Id, paymentItem, customData);
            Task.Run(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(4));
                try
                {
                    if (customData.PreTips > 0)
                    {
                        var tipPaymentType = _paymentsTypeService.GetTipsType();
                        UpdateDonation(_operationService, order, tipPaymentType, customData, customData.PreTips);
                    }
                    if (customData.Fee > DefaultFeeAmount)
                    {
                        var feePaymentType = _paymentsTypeService.GetFeeType();
                        UpdateDonation(_operationService, order, feePaymentType, customData, customData.Fee);
                    }
                    _printService.TryPrintPaymentReceipt(order, paymentItem, customData);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                }
            });
        }

        /// <inheritdoc />
        public void Cancel(Guid? orderId, Guid paymentId, IPaymentDataContext context)
        {
            // The Return gets a new GUID reference id because it is a separate terminal
            // transaction. Its amount is raised by the stored fee, so the refund covers the
            // surcharge as well: Amount 20.00 with Fee 0.60 sends a Return of 20.60.
            var customData = context.GetCustomData().GetObjectFromJson<DejavooPayData>();
            customData.CreateBody.ReferenceId = Guid.NewGuid().ToString();
            customData.CreateBody.Amount += customData.Fee;

            var response = _paymentClient.Return(customData.CreateBody);

            // RestSharp reports status code 0 when no HTTP response arrived at all, which is
            // distinct from an HTTP error status.
            if (response.StatusCode == 0)
            {
                const string message = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            if (!response.IsSuccessful)
            {
                const string message = "Failed to cancel via payment terminal.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            var responseData = response.Data;
            if (responseData == null)
            {
                const string errorText = "Failed to cancel via payment terminal. (Empty Response).";
                _printService.PrintResponseData(responseData, errorText);
                throw new PaymentActionFailedException(errorText);
            }

            var generalResponse = responseData.GeneralResponse;
            if (generalResponse == null)
            {
                const string errorText = "Failed to cancel via payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(responseData, errorText);
                throw new PaymentActionFailedException(errorText);
            }

            // A busy result is checked before the general status check, so the cashier gets a
            // retry-later message instead of the terminal's detail text.
            if (generalResponse.StatusCode == "1000" || generalResponse.DetailedMessage == "busy")
            {
                const string message = "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            // A null StatusCode is accepted as success; only a non-null code other than "0000"
            // fails the cancel.
            if (generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null)
            {
                var message = "Failed to cancel via payment terminal.";

                if (!string.IsNullOrWhiteSpace(generalResponse.DetailedMessage))
                {
                    message += $"\n{generalResponse.DetailedMessage}.";
                }

                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            // Donation cleanup runs only after the terminal has confirmed the Return. Its errors
            // are logged rather than thrown, so footer info is still removed and the cancel still
            // completes. With a null orderId, or an order that cannot be found, only the footer
            // info is removed.
            if (orderId is not null)
            {
                var order = _operationService.TryGetOrderById(orderId.Value);
                if (order is not null)
                {
                    try
                    {
                        var tipPaymentType = _paymentsTypeService.GetTipsType();
                        DeleteDonation(_operationService, order, tipPaymentType, customData);

                        var feePaymentType = _paymentsTypeService.GetFeeType();
                        DeleteDonation(_operationService, order, feePaymentType, customData);
                    }
                    catch (EntityAlreadyInUseException ex)
                    {
                        _logger.Information(ex, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                    }
                }
            }
            // Runs whether or not the order was found, so the payment's footer line disappears
            // from later receipts.
            _footerStorageService.RemovePaymentInfo(paymentId);
            _logger.Information("[DejavooTerminal][{Method}]", nameof(Cancel));
        }

        /// <inheritdoc />
        public void AdjustTipToPayment(IOrder order, IPaymentItem payment, decimal tip, IOperationService operationService)
        {
            // The tip is written onto the stored CreateBody object itself, and that same body is
            // sent as the tip adjustment request.
            var payData = _paymentsTypeService.GetPayData(payment);
            payData.CreateBody.TipAmount = tip;
            var body = payData.CreateBody;

            var response = _paymentClient.TipAdjust(body);

            if (response.StatusCode == 0)
            {
                const string message = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            if (!response.IsSuccessful)
            {
                const string message = "Failed to add a tip through the payment terminal.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            var responseData = response.Data;
            if (responseData == null)
            {
                const string errorText = "Failed to add a tip through the payment terminal. (Empty Response).";
                _printService.PrintResponseData(responseData, errorText);
                throw new PaymentActionFailedException(errorText);
            }

            var generalResponse = responseData.GeneralResponse;
            if (generalResponse == null)
            {
                const string errorText = "Failed to add a tip through the payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(responseData, errorText);
                throw new PaymentActionFailedException(errorText);
            }

            if (generalResponse.StatusCode == "1000" || generalResponse.DetailedMessage == "busy")
            {
                const string message = "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            if (generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null)
            {
                var message = "Failed to add a tip through the payment terminal.";

                if (!string.IsNullOrWhiteSpace(generalResponse.DetailedMessage))
                {
                    message += $"\n{generalResponse.DetailedMessage}.";
                }

                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            // The tip donation changes only after the terminal accepts the adjustment. A tip of
            // zero deletes the existing tip donation instead of adding one.
            var tipPaymentType = _paymentsTypeService.GetTipsType();
            UpdateDonation(operationService, order, tipPaymentType, payData, tip);

            _logger.Information("[DejavooTerminal][{Method}]", nameof(AdjustTipToPayment));
        }

        /// <summary>
        /// Deletes donations of the given type whose stored pay data has the same non-blank
        /// ReferenceId as data. Donations without pay data or with a blank reference id are kept.
        /// The matches are copied to a list before any deletion, so the order's donation collection
        /// is not read while it changes. Throws when the type is null.
        /// </summary>
        private void DeleteDonation(IOperationService operationService,
                                  IOrder order,
                                  IPaymentType type,
                                  DejavooPayData data)
        {
            if (type is null)
            {
                const string message = "The payment type is not configured (for tip or fee).";
                _logger.Warning(message);
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            order.Donations.Where(x => x.Type.Id == type.Id)
                .Where(item =>
                {
                    var itemData = _paymentsTypeService.GetPayData(item);
                    if (itemData is null)
                    {
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(itemData.ReferenceId))
                    {
                        return false;
                    }

                    return itemData.ReferenceId == data.ReferenceId;
                })
                .ToList().ForEach(item =>
                {
                    // The order is re-read before each deletion so that every delete works on the
                    // revision left by the previous one.
                    order = operationService.GetOrderById(order.Id);
                    operationService.DeleteDonation(_credentials, order, item);
                    _logger.Information("[DeleteDonation] Id:{Id} Name:{Name} Sum:{Sum}", item.Id, item.Type.Name, item.Sum);
                });
        }

        /// <summary>
        /// Add or delete donation.
        /// </summary>
        /// <param name="operationService">Operation service.</param>
        /// <param name="order">Order.</param>
        /// <param name="type">Donation type.</param>
        /// <param name="data">Data from the payment terminal.</param>
        /// <param name="value">Amount.</param>
        public void UpdateDonation(IOperationService operationService, IOrder order, IPaymentType type, DejavooPayData data, decimal value, IViewManager? viewManager = null)
        {
            // Only a positive value adds a donation. Zero or a negative value falls through to the
            // delete-only branch at the end.
            if (value > 0)
            {
                if (type is null)
                {
                    const string message = "The payment type is not configured (for tip or fee).";
                    _logger.Warning(message);
                    _printService.PrintInfo(message);
                    throw new PaymentActionFailedException(message);
                }
                _logger.Information("An attempt to add donation type {DonationTypeName} to order {OrderNumber}:{OrderId} with value {Value}.", type.Name, order.Number, order.Id, value);
                // Picks the first donation type, among those compatible with the order, that lists
                // this payment type. If none does, the cashier is told that tipping logic is
                // missing and the action fails.
                var donationType = operationService.GetDonationTypesCompatibleWith(order)
                    .FirstOrDefault(item => item.PaymentTypes.Select(paymentType => paymentType.Id).Contains(type.Id));
                if (donationType is null)
                {
                    _logger.Information("Donation type {DonationTypeName} was not found for order {OrderNumber}:{OrderId}.", type.Name, order.Number, order.Id);
                    var message = $"Payment type {type.Name} does not have tipping logic configured.";
                    _printService.PrintInfo(message);
                    throw new PaymentActionFailedException(message);
                }

                // The old donation with the same reference id is removed before the new one is
                // added, so repeated calls replace rather than add up. For example, a tip of 2
                // followed by an adjusted tip of 5 leaves a single donation of 5.
                DeleteDonation(operationService, order, type, data);
                order = operationService.GetOrderById(order.Id);

                // A custom payment type stores the pay data JSON as external custom data, and a
                // card type stores it in CardNumber. For any other kind the old donation is
                // deleted above and nothing is added.
                if (type.Kind == PaymentTypeKind.Custom)
                {
                    // viewManager is null when called from RemotePay, PaySilently or
                    // AdjustTipToPayment; only Pay passes one to the credentials service.
                    var credentialOrder = _userCredentialsService.GetUserCredentials(viewManager, order);
                    var donation = operationService.AddDonation(credentialOrder,
                                                                order, 
                                                                donationType,
                                                                type,
                                                                new ExternalPaymentItemAdditionalData()
                                                                {
                                                                    CustomData = data.ToJson(Formatting.Indented)
                                                                }, true,
                                                                value);
                    _logger.Information("[AddDonation] Id:{Id} Name:{Name} Sum:{Sum}", donation.Id, donation.Type.Name, donation.Sum);
                }
                else if (type.Kind == PaymentTypeKind.Card)
                {
                    var credentialOrder = _userCredentialsService.GetUserCredentials(viewManager, order);
                    var donation = operationService.AddDonation(credentialOrder,
                                                                order, 
                                                                donationType,
                                                                type, 
                                                                new CardPaymentItemAdditionalData()
                                                                {
                                                                    CardNumber = data.ToJson(Formatting.Indented)
                                                                }, true,
                                                                value);
                    _logger.Information("[AddDonation] Id:{Id} Name:{Name} Sum:{Sum}", donation.Id, donation.Type.Name, donation.Sum);
                }
            }
            else
            {
                // Reached for zero or negative values, and throws when the type is null even
                // though nothing would be added.
                DeleteDonation(operationService, order, type, data);
            }
        }

        /// <summary>
        /// If this reference id was sent before, it first asks for status. A new Sale is sent only
        /// when that status message is not "Approved", so an earlier approved attempt is not
        /// charged twice. The id is recorded only after Sale returns, so a Sale that throws leaves
        /// no entry.
        /// </summary>
        private (DejavooBody createBody, RestResponse<ResponseData> response) GetCreateBodyAndSale(string tpn, string authkey, int merchantNumber, string orderNumber, string referenceId, decimal amount)
        {
            var createBody = new DejavooBody(tpn, authkey, amount, referenceId, orderNumber, null, "Credit") { MerchantNumber = merchantNumber, SPInProxyTimeout = 200 };
            RestResponse<ResponseData>? response = null;

            // Получили GatewayTimeout или другую ошибку при последнем вызове Sale.
            if (_sendedReferenceIds.Contains(referenceId))
            {
                response = GetSaleResult(tpn, authkey, merchantNumber, referenceId);
            }

            if ((response?.Data?.GeneralResponse?.Message ?? string.Empty) != "Approved")
            {
                response = _paymentClient.Sale(createBody);
                _sendedReferenceIds.Add(referenceId);
            }

            return (createBody, response);
        }

        /// <summary>
        /// Sends one status query for the reference id and returns the raw response without
        /// interpreting it.
        /// </summary>
        private RestResponse<ResponseData> GetSaleResult(string tpn, string authkey, int merchantNumber, string referenceId)
        {
            var statusBody = new StatusBody
            {
                Authkey = authkey,
                Tpn = tpn,
                SPInProxyTimeout = 60,
                MerchantNumber = merchantNumber,
                ReferenceId = referenceId,
            };

            var response = _paymentClient.GetStatus(statusBody);

            return response;
        }

        /// <summary>
        /// Waits 5 seconds, then polls status up to 26 times, one try plus 25 retries, with 4
        /// seconds between them. That is about 105 seconds of sleeping before request time. When
        /// retries run out, the last response is returned and the caller's checks decide the error.
        /// </summary>
        private RestResponse<ResponseData> WaitSaleResult(string tpn, string authkey, int merchantNumber, string referenceId)
        {
            Thread.Sleep(TimeSpan.FromSeconds(5));

            var statusBody = new StatusBody
            {
                Authkey = authkey,
                Tpn = tpn,
                SPInProxyTimeout = 60,
                MerchantNumber = merchantNumber,
                ReferenceId = referenceId,
            };

            // A poll is retried when there is no HTTP response, no body, a disconnected-terminal
            // message, status "2007" or status "2008". Any other result, a decline included, ends
            // polling at once. Exceptions from GetStatus are not handled by this policy and
            // propagate.
            var retryPolicy = Policy
                .HandleResult<RestResponse<ResponseData>>(item =>
                {
                    if (item.StatusCode == 0)
                    {
                        return true;
                    }

                    if (item.Data is null)
                    {
                        return true;
                    }
                    var generalResponse = item.Data.GeneralResponse;
                    var detailedMessage = generalResponse?.DetailedMessage ?? string.Empty;
                    var statusCode = generalResponse?.StatusCode ?? string.Empty;

                    if (detailedMessage.Contains("Terminal was disconnected"))
                    {
                        return true;
                    }

                    if (statusCode == "2007" || detailedMessage.Contains("Terminal was disconnected"))
                    {
                        return true;
                    }

                    if (statusCode == "2008") // card is no longer on pad
                    {
                        return true;
                    }

                    return false;
                })
                .WaitAndRetry(
                    retryCount: 25,
                    sleepDurationProvider: _ => TimeSpan.FromSeconds(4),
                    onRetry: (restResponse, timeSpan, retryNumber) =>
                    {
                        // Logs the retry number, the wait, the URI and the raw response content of
                        // the attempt that is about to be retried.
                        _logger.Information("Sale request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; Content={Content}",
                            restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri, restResponse.Result.Content);
                    });

            var response = retryPolicy.Execute(() => GetSaleResult(tpn, authkey, merchantNumber, referenceId));
            return response;
        }

        /// <summary>
        /// For example, paying a 50.00 order with two card payments of 25.00 each makes this true
        /// for both, because each sees the other payment of the same type.
        /// </summary>
        private bool CheckCombinedPayment(IOrder order, IPaymentItem payment)
        {
            var result = order.Payments
                              .Where(item => item.Type.Id == payment.Type.Id)
                              .Any(item => item.Id != payment.Id);
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: transport, HTTP success, body, general response, partial
        /// approval, cancel, busy, then status and result codes. Each failure prints a message and
        /// throws PaymentActionFailedException. Only a fully approved response with amounts yields
        /// pay data.
        /// </summary>
        private DejavooPayData GetDejavooPayDataOrThrow(DejavooBody createBody, RestResponse<ResponseData> response)
        {
            if (response.StatusCode == 0)
            {
                const string message = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            if (!response.IsSuccessful)
            {
                const string message = "Failed to make a payment through the payment terminal.";
                _printService.PrintInfo(message);
                throw new PaymentActionFailedException(message);
            }

            var responseData = response.Data;
            if (responseData == null)
            {
                const string errorText = "Failed to make a payment through the payment terminal. (Empty Response).";
                _printService.PrintResponseData(responseData, errorText);
                throw new PaymentActionFailedException(errorText);
            }

            var generalResponse = responseData.GeneralResponse;
            if (generalResponse == null)
            {
                const string errorText = "Failed to make a payment through the payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(responseData, errorText);
                throw new PaymentActionFailedException(errorText);
            }

            // On a partial approval the terminal transaction is reversed with the original create
            // body before failing, so the card is not left partly charged.
            if (generalResponse.StatusCode == "0001")
            {
                const string messageReturn = "Failed to make a payment through the payment terminal. (Only partial payment available).\nTo successfully pay using this card, you need to create a payment with the amount of the card balance.";
                //Осуществляем отмену в терминале
                _paymentClient.Return(createBody);
                _printService.PrintResponseData(responseData, messageReturn);
                throw new PaymentActionFailedException(messageReturn);
            }

            if (generalResponse.StatusCode == "1001")
            {
                const string message = "The operation was canceled.";
                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            if (generalResponse.StatusCode == "1000" || generalResponse.DetailedMessage == "busy")
            {
                const string message = "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            // Success needs both conditions: StatusCode must be "0000" or null, and ResultCode
            // must be exactly "0". A null ResultCode therefore fails even when StatusCode is
            // "0000".
            if ((generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null) || generalResponse.ResultCode != "0")
            {
                var message = "Failed to make a payment through the payment terminal.";

                var detailedMessage = generalResponse.DetailedMessage?.Trim();
                if (!string.IsNullOrWhiteSpace(detailedMessage))
                {
                    message += $"\n{detailedMessage}.";
                }

                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            var amountsData = responseData.Amounts;

            if (amountsData == null)
            {
                const string message = "Failed to make a payment through the payment terminal.(Empty AmountsData).";
                _printService.PrintResponseData(responseData, message);
                throw new PaymentActionFailedException(message);
            }

            // Amounts here are decimals from the terminal, unlike the cent values used in
            // RemotePay. CreateBody is kept so that Cancel and tip adjustment can reuse the
            // original request.
            var customData = new DejavooPayData
            {
                Amount = amountsData.Amount,
                Fee = amountsData.FeeAmount,
                PreTips = amountsData.TipAmount,
                Last4 = responseData.CardData.Last4,
                CardType = responseData.CardData.CardType,
                AuthCode = responseData.AuthCode,
                BatchNumber = responseData.BatchNumber,
                PaymentType = responseData.PaymentType,
                ReferenceId = responseData.ReferenceId,
                TransactionNumber = responseData.TransactionNumber,
                CreateBody = createBody
            };
            return customData;
        }
    }
}
