/*
 * Declares access to the storage bucket in two layers. SentToS3 takes the settings and runs a
 * callback with an AmazonS3Client. The file operations take that client, so one callback can chain
 * several of them, as MarkAsFailed does with a rename and a create.
 */
using System;
using Amazon.S3;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;

namespace Clients.Dejavoo.Interfaces
{
    /// <summary>
    /// Payment records kept as objects in a storage bucket.
    /// </summary>
    public interface IRemotePaymentClient
    {
        RemotePaymentData[] GetPayments(AmazonS3Client client, AwsSettings settings, string[] excludedLines);

        /// <summary>
        /// This overload takes no client. The example's s3-list uses it and prints a null result as
        /// a bucket that could not be read.
        /// </summary>
        RemotePaymentData[] GetPayments(AwsSettings settings, string[] excludedLines);

        void SentToS3(AwsSettings settings, Action<AmazonS3Client> action);

        T SentToS3<T>(AwsSettings settings, Func<AmazonS3Client, T> action);

        void CreateFile(AmazonS3Client client, AwsSettings settings, string fileKey, string content);

        void DeleteFile(AmazonS3Client client, AwsSettings settings, string fileKey);

        void RenameFile(AmazonS3Client client, AwsSettings settings, string fileKey, string newFileKey);

        bool TryGetFileData(AmazonS3Client client, AwsSettings settings, string fileKey, out string data);
    }
}
