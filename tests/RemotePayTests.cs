/*
 * Tests the plug-in's own polling of S3 end to end. The constructor creates the bucket named by
 * PluginTests, which the plug-in reads every second. Each test then writes pay records into it
 * through a second RemotePaymentClient and waits for the plug-in to act. A record that is paid is
 * renamed with ".handled" appended. A failed one is renamed with ".failed" and gets a
 * ".failed.error" object holding the message. Keys() lists the bucket so each test can check
 * exactly which objects remain.
 */
using System;
using System.Linq;
using System.Threading;
using Amazon.S3.Model;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Exceptions;
using Serilog;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in's own polling of the bucket on moto, with the shipped keys.
    /// </summary>
    public class RemotePayTests : PluginTests
    {
        private readonly RemotePaymentClient _bucket = new(Log.Logger, new CachingService());
        private readonly AwsSettings _settings;

        public RemotePayTests()
        {
            // The bucket name is the one PluginTests wrote into the plug-in's settings, so both
            // sides use the same bucket; the keys must not be blank, because SentToS3 makes no
            // call otherwise.
            _settings = new AwsSettings { BucketName = BucketName, AccessKey = "test", SecretKey = "test" };
            // The bucket has to exist before the plug-in's first poll lists it.
            _bucket.SentToS3(_settings, s3 => s3.PutBucket(BucketName));
        }

        private void PutRecord(string key, int status, int amount, int orderNumber)
        {
            // Amounts are in cents: Amount 2550 pays 25.50, TipAmount 300 becomes a 3 USD tip and
            // SurchargeAmount 77 a 0.77 USD fee; ClerkId carries the number of the order to pay.
            var record = new { Id = key, ClerkId = orderNumber.ToString(), Status = status, Amount = amount, TipAmount = 300, SurchargeAmount = 77, TPN = "1111" };
            _bucket.SentToS3(_settings, s3 => _bucket.CreateFile(s3, _settings, key, record.ToJson(Formatting.None)));
        }

        private string[] Keys() => _bucket.SentToS3(_settings, s3 => s3.ListObjectsV2(new ListObjectsV2Request { BucketName = BucketName }).S3Objects.Select(item => item.Key).ToArray());

        [Fact]
        public void RecordPaysItsDeliveryOrderAndIsMarkedHandled()
        {
            var order = Host.OpenOrder(25.50m, true);
            PutRecord("pay_1111_a.json", 1, 2550, order.Number);

            // WaitFor gives up after 20 seconds without failing, so a record that is never handled
            // shows up as a failed assertion below.
            WaitFor(() => Keys().Contains("pay_1111_a.json.handled"));

            var payment = Assert.Single(order.Payments);
            Assert.Equal((Host.Card.Id, 25.50m), (payment.Type.Id, payment.Sum));
            // The 77 and 300 cents from the record, sorted as 0.77 and 3.
            Assert.Equal(new[] { 0.77m, 3m }, order.Donations.Select(item => item.Sum).OrderBy(item => item));
            Assert.Equal(new[] { "pay_1111_a.json.handled" }, Keys());
            Assert.Equal("CARD: 25.5 USD, TIP: 3 USD, FEE: 0.77 USD were added to order 1.", Assert.Single(Host.Notifications));
        }

        [Fact]
        public void RecordsWhoseStatusOrAmountDoNotFitAreLeftAlone()
        {
            var first = Host.OpenOrder(10m, true);
            var second = Host.OpenOrder(20m, true);
            // Status 2 is not acted on, even though 1000 cents matches the 10 USD order.
            PutRecord("pay_1111_a.json", 2, 1000, first.Number);
            // 1999 cents is one cent short of the 20 USD order, so this record is skipped despite
            // having status 1.
            PutRecord("pay_1111_b.json", 1, 1999, second.Number);

            // No key change is expected, so a fixed three seconds (three poll intervals) gives the
            // plug-in the chance to act wrongly.
            Thread.Sleep(TimeSpan.FromSeconds(3));

            Assert.Empty(first.Payments);
            Assert.Empty(second.Payments);
            Assert.Equal(new[] { "pay_1111_a.json", "pay_1111_b.json" }, Keys());
        }

        [Fact]
        public void ConflictAfterTheCardPaymentMarksTheRecordFailed()
        {
            var order = Host.OpenOrder(10m, true);
            // The error is raised when donations are added, which happens after the card payment
            // has already gone in.
            Host.NextDonationError = new EntityModifiedException("The order was changed elsewhere.");
            PutRecord("pay_1111_a.json", 1, 1000, order.Number);

            WaitFor(() => Keys().Contains("pay_1111_a.json.failed.error"));

            // The card payment stays on the order even though the record is marked failed.
            Assert.Single(order.Payments);
            Assert.Equal(new[] { "pay_1111_a.json.failed", "pay_1111_a.json.failed.error" }, Keys());
        }

        [Fact]
        public void FailureMarksTheRecordFailedWithItsMessage()
        {
            // A fee payment type name that matches nothing makes adding the fee fail with the
            // message checked below.
            Configure(config => config.FeePaymentTypeName = "No such type");
            var order = Host.OpenOrder(10m, true);
            PutRecord("pay_1111_a.json", 1, 1000, order.Number);

            WaitFor(() => Keys().Contains("pay_1111_a.json.failed.error"));

            Assert.Equal(new[] { "pay_1111_a.json.failed", "pay_1111_a.json.failed.error" }, Keys());
            var error = _bucket.SentToS3(_settings, s3 => _bucket.TryGetFileData(s3, _settings, "pay_1111_a.json.failed.error", out var data) ? data : null);
            Assert.StartsWith("Message:The payment type is not configured (for tip or fee).\nStackTrace:", error);
        }
    }
}
