/*
 * Checks RemotePaymentClient's S3 operations against moto: storing and reading objects, renaming,
 * deleting, listing pay records, and the SentToS3 guard. Every call goes through SentToS3, which
 * passes an S3 client to the given function and returns that function's result. Each test gets a
 * fresh bucket, created in the constructor, so listings only show that test's keys.
 */
using System;
using System.Linq;
using Amazon.S3.Model;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Serilog;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Against moto, which AWS_ENDPOINT_URL_S3 points at; each test has a bucket of its own.
    /// </summary>
    public class RemotePaymentClientTests
    {
        private readonly RemotePaymentClient _client = new(Log.Logger, new CachingService());
        /// <summary>
        /// " 1111 " is padded on purpose, yet pay_1111 keys still match it, as
        /// GetPaymentsReadsTheRecords shows.
        /// </summary>
        private readonly AwsSettings _settings = new() { BucketName = "b" + Guid.NewGuid().ToString("N"), AccessKey = "k", SecretKey = "s", TpnList = new[] { " 1111 ", "2222" } };

        public RemotePaymentClientTests()
        {
            _client.SentToS3(_settings, s3 => s3.PutBucket(_settings.BucketName));
        }

        private void Put(string key, string content) => _client.SentToS3(_settings, s3 => _client.CreateFile(s3, _settings, key, content));

        private string Read(string key) => _client.SentToS3(_settings, s3 => _client.TryGetFileData(s3, _settings, key, out var data) ? data : null);

        private string[] Keys() => _client.SentToS3(_settings, s3 => s3.ListObjectsV2(new ListObjectsV2Request { BucketName = _settings.BucketName }).S3Objects.Select(item => item.Key).ToArray());

        [Fact]
        public void CreateFileStoresTheContent()
        {
            Put("pay_1111_a.json", "{}");

            Assert.Equal("{}", Read("pay_1111_a.json"));
        }

        [Fact]
        public void TryGetFileDataOfAMissingKeyIsFalse()
        {
            Assert.False(_client.SentToS3(_settings, s3 => _client.TryGetFileData(s3, _settings, "missing", out _)));
        }

        [Fact]
        public void RenameFileMovesTheContent()
        {
            Put("a", "x");

            _client.SentToS3(_settings, s3 => _client.RenameFile(s3, _settings, "a", "b"));

            Assert.Equal(new[] { "b" }, Keys());
            Assert.Equal("x", Read("b"));
        }

        [Fact]
        public void DeleteFileRemovesTheKey()
        {
            Put("a", "x");
            Put("b", "y");

            _client.SentToS3(_settings, s3 => _client.DeleteFile(s3, _settings, "a"));

            Assert.Equal(new[] { "b" }, Keys());
        }

        [Fact]
        public void GetPaymentsReadsTheRecords()
        {
            Put("pay_1111_a.json", "{\"Id\":\"a\",\"ClerkId\":\"12\",\"Status\":1,\"Amount\":2550}");

            // An empty exclusion list, so no key suffix is skipped.
            var payment = Assert.Single(_client.GetPayments(_settings, new string[0]));

            // FileKey is the object key, ReferenceId comes from Id, and InvoiceNumber comes from
            // ClerkId.
            Assert.Equal(("pay_1111_a.json", "a", "12", 1, 2550), (payment.FileKey, payment.ReferenceId, payment.InvoiceNumber, payment.Status, payment.Amount));
        }

        [Fact]
        public void GetPaymentsReadsRecordsBeyondTheFirstListingPage()
        {
            // An S3 listing returns at most 1000 keys per page. These 1000 keys sort before "pay_"
            // ("a" before "p"), which pushes the record onto the second page.
            for (var index = 0; index < 1000; index++)
            {
                // D4 zero-pads the index, so the keys run from a0000 to a0999.
                Put($"a{index:D4}", "");
            }
            Put("pay_1111_z.json", "{\"Id\":\"z\"}");

            Assert.Equal("z", Assert.Single(_client.GetPayments(_settings, new string[0])).ReferenceId);
        }

        [Fact]
        public void GetPaymentsKeepsOnlyMatchingParsedRecordsOnce()
        {
            // This key names both TPNs but must come back only once.
            Put("pay_1111_2222_b.json", "{\"Id\":\"b\"}");
            Put("pay_2222_c.json", "{\"Id\":\"c\"}");
            Put("pay_3333_d.json", "{\"Id\":\"d\"}");
            // Excluded by the ".handled" suffix passed below.
            Put("pay_1111_e.json.handled", "{\"Id\":\"e\"}");
            // An empty body and a non-JSON body are both dropped rather than throwing.
            Put("pay_1111_f.json", "");
            Put("pay_1111_g.json", "not json");
            // Without the underscore after "pay", the key does not count as a record.
            Put("pay1111_h.json", "{\"Id\":\"h\"}");

            var payments = _client.GetPayments(_settings, new[] { ".handled" });

            Assert.Equal(new[] { "b", "c" }, payments.Select(item => item.ReferenceId).OrderBy(item => item));
        }

        [Fact]
        public void SentToS3MakesNoCallWithoutKeysOrBucket()
        {
            // Each case leaves out exactly one thing: a whitespace access key, an empty secret
            // key, or a null bucket.
            var blanks = new[]
            {
                new AwsSettings { AccessKey = " ", SecretKey = "s", BucketName = "b" },
                new AwsSettings { AccessKey = "k", SecretKey = "", BucketName = "b" },
                new AwsSettings { AccessKey = "k", SecretKey = "s", BucketName = null }
            };

            var called = false;
            foreach (var settings in blanks)
            {
                // The function only sets called if SentToS3 ever runs it, and SentToS3 returns
                // null instead.
                Assert.Null(_client.SentToS3(settings, _ => (called = true).ToString()));
            }
            Assert.False(called);
        }
    }
}
