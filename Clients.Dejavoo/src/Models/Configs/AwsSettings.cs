/*
 * S3 access settings for RemotePaymentClient: SentToS3 requires the first three, and GetPayments
 * matches keys against the trimmed TpnList entries.
 */
using System.Collections.Generic;

namespace Clients.Dejavoo.Models.Configs
{
    public sealed class AwsSettings
    {
        public string BucketName { get; set; }

        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        public IEnumerable<string> TpnList { get; set; }
    }
}
