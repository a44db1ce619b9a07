/*
 * Drives TerminalService through the in-memory host against the stub gateway. Covers sales with
 * their fee donation, receipt and footer; the gateway's partial, missing, canceled, busy and
 * declined answers; and later cancel, tip adjust, settle and silent pay. Every class derives from
 * PluginTests, so each test starts with a fresh host, gateway and settings file. Transactions()
 * reads back what the gateway recorded for TPN 1111, which checks what was actually sent.
 */
using System;
using System.Linq;
using Clients.Dejavoo.Models;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Stubs.Gateway;
using Xunit;

namespace Tests
{
    public class PayTests : PluginTests
    {
        [Fact]
        public void PayKeepsPayDataWithFeeDonationFooterAndReceipt()
        {
            var (order, payment) = Pay(20m);

            var payData = ((ExternalPaymentItemAdditionalData)payment.AdditionalData).CustomData.GetObjectFromJson<DejavooPayData>();
            // The fee is 0.60 on a 20 sale, and ReferenceId is the payment's id.
            Assert.Equal((20m, 0.60m, payment.Id.ToString(), "1111"), (payData.Amount, payData.Fee, payData.ReferenceId, payData.Last4));
            var fee = Assert.Single(order.Donations);
            Assert.Equal((Host.Fee.Id, 0.60m), (fee.Type.Id, fee.Sum));
            Assert.Single(Plugin.ReceiptFooter.GetPaymentInfo(order.Id));
            Assert.Contains("Amount 20.00", Assert.Single(Host.Printed));
        }

        [Fact]
        public void SecondPayOfAPaidPaymentSendsNoSecondSale()
        {
            var (order, payment) = Pay(20m);

            // Paying the same payment again must not reach the gateway a second time.
            Host.Pay(payment, context => Plugin.TerminalService.Pay(order, payment, context, Host, null));

            Assert.Single(Transactions());
        }

        [Fact]
        public void PayFailsWithoutMainTerminal()
        {
            // With no main terminal, Pay fails before any gateway call, so no transaction is
            // recorded.
            Configure(config => config.Terminals.ForEach(terminal => terminal.IsMain = false));

            var exception = Assert.Throws<PaymentActionFailedException>(() => Pay(20m));

            Assert.Equal("The payment terminal is not configured.", exception.Message);
            Assert.Empty(Transactions());
        }

        [Fact]
        public void PartialApprovalIsReturnedAndFails()
        {
            Gateway.SetNextAnswer(TerminalAnswer.PartialApproval);

            var exception = Assert.Throws<PaymentActionFailedException>(() => Pay(20m));

            Assert.Contains("(Only partial payment available)", exception.Message);
            // The partially approved sale is returned for the full 20.
            Assert.Equal(20m, Assert.Single(Transactions(), item => item.PaymentType == "Return").Amounts.Amount);
        }
    }

    public class PayAnswerTests : PluginTests
    {
        [Fact]
        public void SaleWithoutAnswerIsSettledByStatusPolling()
        {
            // With no answer to the sale, its result is found by polling the status, and the fee
            // donation is still added.
            Gateway.SetNextAnswer(TerminalAnswer.NoAnswer);

            var (order, _) = Pay(20m);

            Assert.Equal(0.60m, Assert.Single(order.Donations).Sum);
            Assert.Single(Transactions());
        }

        [Fact]
        public void CanceledBusyAndDeclinedSalesFailWithTheirMessages()
        {
            var cases = new[]
            {
                (TerminalAnswer.Cancel, "The operation was canceled."),
                (TerminalAnswer.Busy, "The server is busy right now. Please repeat the operation later or open the payment processing window."),
                (TerminalAnswer.Decline, "Failed to make a payment through the payment terminal.\nInsufficient funds.")
            };

            foreach (var (answer, message) in cases)
            {
                // Only the decline message uses the gateway's text, with a period added.
                Gateway.SetNextAnswer(answer, "Insufficient funds");

                Assert.Equal(message, Assert.Throws<PaymentActionFailedException>(() => Pay(20m)).Message);
            }
        }
    }

    public class PaymentChangeTests : PluginTests
    {
        [Fact]
        public void CancelRefundsAmountPlusFeeAndRemovesDonations()
        {
            var (order, payment) = Pay(20m);
            // The tip is adjusted before cancelling, to show the refund leaves it out.
            Plugin.TerminalService.AdjustTipToPayment(order, payment, 3m, Host);

            Host.Cancel(order, payment, context => Plugin.TerminalService.Cancel(order.Id, payment.Id, context));

            var refund = Transactions().Last();
            // 20 + 0.60 fee = 20.60; the 3 tip is not refunded.
            Assert.Equal(("Return", 20.60m), (refund.PaymentType, refund.Amounts.Amount));
            Assert.NotEqual(payment.Id.ToString(), refund.ReferenceId);
            Assert.Empty(order.Donations);
            Assert.Empty(Plugin.ReceiptFooter.GetPaymentInfo(order.Id));
        }

        [Fact]
        public void SecondTipAdjustReplacesTheTipDonation()
        {
            var (order, payment) = Pay(20m);

            Plugin.TerminalService.AdjustTipToPayment(order, payment, 3m, Host);
            Plugin.TerminalService.AdjustTipToPayment(order, payment, 4.5m, Host);

            // The second adjust replaces the first, so there is one tip donation of 4.5, and the
            // gateway's tip amount matches it.
            Assert.Equal(4.5m, Assert.Single(order.Donations, item => item.Type.Id == Host.Tip.Id).Sum);
            Assert.Equal(4.5m, Transactions().Single().Amounts.TipAmount);
        }

        [Fact]
        public void SettleClosesTheBatchOfEveryTerminal()
        {
            // Adds a second terminal so the test can check that settle closes the batch on both.
            Configure(config => config.Terminals.Add(new TerminalConfig { Tpn = "2222", AuthKey = "key2" }));
            Pay(1m);

            Plugin.TerminalService.Settle();

            Pay(1m);
            // The two 1111 sales land in batches 1 and 2.
            Assert.Equal(new[] { "1", "2" }, Transactions().Select(item => item.BatchNumber));
            // A sale made directly on 2222 after settle is in batch 2, so that terminal's batch
            // was closed too, even though it had no sale.
            Assert.Equal("2", Client.Sale(new DejavooBody("2222", "key2", 1m, "r", "1")).Data.BatchNumber);
        }

        [Fact]
        public void PaySilentlyKeepsFooterAtOnceAndDonationsAndReceiptAfterFourSeconds()
        {
            var order = Host.OpenOrder(10m);
            var payment = Host.AddPayment(order, 10m);

            // PreTips 1 and Fee 0.30 turn into the two donations checked below.
            Plugin.TerminalService.PaySilently(order, payment, new DejavooPayData { Amount = 10m, PreTips = 1m, Fee = 0.30m, ReferenceId = payment.Id.ToString() });

            Assert.Single(Plugin.ReceiptFooter.GetPaymentInfo(order.Id));
            // The footer is written at once, but donations come later on another thread, hence the
            // WaitFor.
            Assert.Empty(order.Donations);
            WaitFor(() => order.Donations.Count == 2);
            Assert.Equal(new[] { 0.30m, 1m }, order.Donations.Select(item => item.Sum).OrderBy(item => item));
            Assert.Single(Host.Printed);
        }
    }
}
