using Clients.Dejavoo.Models;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Payment records in the storage bucket that the plug-in has not handled yet.
    /// </summary>
    public interface IRemotePaymentService
    {
        /// <summary>
        /// Null when the bucket cannot be read.
        /// </summary>
        RemotePaymentData[]? GetUnhandledRemotePayments();

        void MarkAsSuccessful(RemotePaymentData data);

        void MarkAsFailed(RemotePaymentData data, string error);
    }
}
