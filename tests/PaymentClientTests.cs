using System.Linq;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Serilog;
using Xunit;

namespace Tests
{
    public class PaymentClientTests : GatewayTests
    {
        private static DejavooBody Body(decimal amount, string referenceId, decimal? tip = null) => new("1111", "key", amount, referenceId, "7", tip);

        [Fact]
        public void SaleRecordsAmountTipAndFee()
        {
            var data = Client.Sale(Body(20.00m, "r1", 2m)).Data;

            Assert.Equal("Approved", data.GeneralResponse.Message);
            Assert.Equal(("r1", "7"), (data.ReferenceId, data.InvoiceNumber));
            // The fee is 3 percent of the amount alone, not of the tip: 20.00 × 3 / 100 = 0.60,
            // and the total is 20.00 + 2 + 0.60 = 22.60.
            Assert.Equal((20.00m, 2m, 0.60m, 22.60m), (data.Amounts.Amount, data.Amounts.TipAmount, data.Amounts.FeeAmount, data.Amounts.TotalAmount));
        }

        [Fact]
        public void AuthWithoutTipHasZeroTip()
        {
            var amounts = Client.Auth(Body(10m, "r1")).Data.Amounts;

            // A body without a tip gives a tip of 0, and the fee is 10 × 3 / 100 = 0.30.
            Assert.Equal((10m, 0m, 0.30m), (amounts.Amount, amounts.TipAmount, amounts.FeeAmount));
        }

        [Fact]
        public void ReturnRefundsTheAmountSent()
        {
            var data = Client.Return(Body(20.60m, "r2")).Data;

            // Returns carry no fee, so the amount comes back as it was sent.
            Assert.Equal(("0000", 20.60m, 0m), (data.GeneralResponse.StatusCode, data.Amounts.Amount, data.Amounts.FeeAmount));
        }

        [Fact]
        public void VoidMarksTheSaleVoided()
        {
            Client.Sale(Body(5m, "r1"));

            Assert.True(Client.Void(Body(5m, "r1")).Data.Voided);
            Assert.True(Client.GetStatus(new StatusBody { Tpn = "1111", ReferenceId = "r1" }).Data.Voided);
        }

        [Fact]
        public void TipAdjustChangesTipAndTotal()
        {
            Client.Sale(Body(10m, "r1", 1m));

            var amounts = Client.TipAdjust(Body(10m, "r1", 3m)).Data.Amounts;

            // The sale's 0.30 fee stays, and the tip of 1 is replaced rather than added to, so the
            // new total is 10 + 3 + 0.30 = 13.30.
            Assert.Equal((3m, 13.30m), (amounts.TipAmount, amounts.TotalAmount));
        }

        [Fact]
        public void StatusAnswersTheRecordedSaleOrNotFound()
        {
            Client.Sale(Body(10m, "r1"));

            Assert.Equal(10m, Client.GetStatus(new StatusBody { Tpn = "1111", ReferenceId = "r1" }).Data.Amounts.Amount);
            Assert.NotEqual("Approved", Client.GetStatus(new StatusBody { Tpn = "1111", ReferenceId = "r9" }).Data.GeneralResponse.Message);
        }

        [Fact]
        public void StatusListAnswersTheRange()
        {
            foreach (var referenceId in new[] { "r1", "r2", "r3", "r4" })
            {
                Client.Sale(Body(1m, referenceId));
            }

            // The indexes are 1-based and inclusive, over the TPN's transactions in the order they
            // were recorded, so 2 to 3 picks the second and third sales.
            var transactions = Client.GetStatusList(new StatusListBody { Tpn = "1111", TransactionFromIndex = 2, TransactionToIndex = 3 }).Data.Transactions;

            Assert.Equal(new[] { "r2", "r3" }, transactions.Select(item => item.ReferenceId));
        }

        [Fact]
        public void SettleClosesTheBatch()
        {
            // A TPN's batch number is 1 until its first settle, and each settle raises it by one.
            Assert.Equal("1", Client.Sale(Body(1m, "r1")).Data.BatchNumber);

            Assert.Equal("Approved", Client.Settle(new SettleBody { Tpn = "1111", ReferenceId = "s1" }).Data.GeneralResponse.Message);

            Assert.Equal("2", Client.Sale(Body(1m, "r2")).Data.BatchNumber);
        }

        [Fact]
        public void TerminalStatusAnswersForTheTpn()
        {
            var data = new CommonClient(Log.Logger).TerminalStatus(Url, "key", "1111").Data;

            Assert.Equal(("0000", "Terminal 1111 is online"), (data.GeneralResponse.StatusCode, data.GeneralResponse.Message));
        }
    }
}
