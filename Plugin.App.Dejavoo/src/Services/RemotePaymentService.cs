/*
 * Reads payment records from the bucket named in the settings, passing both marks as excluded
 * lines, and marks a record by appending a mark to its key. The settings are read again on each
 * call, so a bucket change in the file applies on the next poll.
 */
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Services;

namespace Plugin.App.Services
{
    /// <summary>
    /// Marks a handled record by renaming its key; GetUnhandledRemotePayments skips the marked keys.
    /// </summary>
    public class RemotePaymentService : IRemotePaymentService
    {
        /// <summary>
        /// These suffixes are appended to a record's key, so a record a.json becomes a.json.handled
        /// or a.json.failed.
        /// </summary>
        public const string HandledMark = ".handled";
        public const string FailedMark = ".failed";

        private readonly IRemotePaymentClient _remotePaymentClient;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        public RemotePaymentService(IRemotePaymentClient remotePaymentClient, BaseConfigurationService<DejavooConfig> configurationService)
        {
            _remotePaymentClient = remotePaymentClient;
            _configurationService = configurationService;
        }

        public RemotePaymentData[]? GetUnhandledRemotePayments()
        {
            return _remotePaymentClient.GetPayments(_configurationService.Get().AwsSettings, new[] { HandledMark, FailedMark });
        }

        public void MarkAsSuccessful(RemotePaymentData data)
        {
            var settings = _configurationService.Get().AwsSettings;
            // The rename runs inside SentToS3, which supplies the client that RenameFile needs.
            _remotePaymentClient.SentToS3(settings, client => _remotePaymentClient.RenameFile(client, settings, data.FileKey, data.FileKey + HandledMark));
        }

        /// <summary>
        /// The error text is stored beside the record, under its new key with ".error" added.
        /// </summary>
        public void MarkAsFailed(RemotePaymentData data, string error)
        {
            var settings = _configurationService.Get().AwsSettings;
            _remotePaymentClient.SentToS3(settings, client =>
            {
                // The rename comes first and the error file second, both in one SentToS3 callback.
                // A record p.json ends as p.json.failed, with p.json.failed.error beside it.
                _remotePaymentClient.RenameFile(client, settings, data.FileKey, data.FileKey + FailedMark);
                _remotePaymentClient.CreateFile(client, settings, data.FileKey + FailedMark + ".error", error);
            });
        }
    }
}
