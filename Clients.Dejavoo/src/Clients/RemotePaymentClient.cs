/*
 * Reads and manages transaction records kept as JSON objects in an S3 bucket. The SentToS3
 * wrappers check the credentials and bucket name, open an AmazonS3Client in the us-east-1 region
 * and run the given action with it; any exception becomes a log entry plus a default result.
 * GetPayments lists every key in the bucket and keeps keys that carry a configured terminal number
 * and none of the excluded substrings. It downloads each match through a five-minute in-memory
 * cache and deserializes it into RemotePaymentData. CreateFile, DeleteFile, RenameFile and
 * TryGetFileData act on single objects using a client the caller supplies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Serilog;

namespace Clients.Dejavoo.Clients
{
    public sealed class RemotePaymentClient : IRemotePaymentClient
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Holds downloaded object bodies for GetFileData, keyed by credentials, bucket and object
        /// key.
        /// </summary>
        private readonly IAppCache _appCache;

        public RemotePaymentClient(ILogger logger, IAppCache appCache)
        {
            _logger = logger;
            _appCache = appCache;
        }

        /// <summary>
        /// Expects an already open client; the overload without a client supplies one through
        /// SentToS3. Returns an empty array when no key matches, which includes the case of an
        /// empty TpnList.
        /// </summary>
        public RemotePaymentData[] GetPayments(AmazonS3Client client, AwsSettings settings, string[] excludedLines)
        {
            // GetFileNames runs immediately, but the rest of the query, including every download,
            // runs only when ToArray enumerates it. Each key is paired with every trimmed TPN: for
            // key "x_123_y.json" and TPN " 123 ", the trimmed "123" gives "_123_", which the key
            // contains, so the key is kept. A key is dropped if it contains any excluded line as
            // an ordinal, case-sensitive substring. GroupBy keeps one copy of a key that matched
            // several TPNs, so that key is downloaded and returned once. Empty or whitespace
            // bodies are skipped; a download exception is not caught here.
            var result = GetFileNames(client, settings)
                .SelectMany(key => settings.TpnList
                    .Select(tpn => new
                    {
                        FileName = key,
                        Tpn = tpn.Trim()
                    }))
                .Where(item => !excludedLines.Any(line => item.FileName.Contains(line)))
                .Where(item => item.FileName.Contains($"_{item.Tpn}_"))
                .Select(item => item.FileName)
                .GroupBy(item => item)
                .Select(item => item.Key)
                .Select(key => new
                {
                    FileName = key,
                    Data = GetFileData(client, settings, key)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Data))
                .Select(item =>
                {
                    // A body that fails to parse is logged and becomes null, which the next Where
                    // removes, so one bad object does not lose the whole batch. A body of JSON
                    // null deserializes to null, so setting FileKey throws and ends up in the same
                    // catch.
                    try
                    {
                        var value = JsonConvert.DeserializeObject<RemotePaymentData>(item.Data);
                        // FileKey is set to the S3 key the body came from. ReferenceId is
                        // overwritten with Id and InvoiceNumber with ClerkId, whatever the JSON
                        // held for them.
                        value.FileKey = item.FileName;
                        value.ReferenceId = value.Id;
                        value.InvoiceNumber = value.ClerkId;
                        return value;
                    }
                    catch (Exception exception)
                    {
                        _logger.Information("[AWS S3] {ErrorMessage}", exception.Message);
                        return null;
                    }
                })
                .Where(item => item != null)
                .ToArray();

            // The summary is built in its own try, so a failure while logging is recorded and the
            // already computed result is still returned.
            try
            {
                var stringBuilder = new StringBuilder().AppendLine($"[AWS S3] Request transactions.");

                // TPNs are listed as configured, untrimmed, while the filter above compared
                // trimmed values.
                if (settings.TpnList.Any())
                {
                    stringBuilder = stringBuilder
                        .AppendLine()
                        .AppendLine("TPN's:");

                    foreach (var tpn in settings.TpnList)
                    {
                        stringBuilder = stringBuilder
                            .AppendLine($"  '{tpn}'");
                    }
                }
                else
                {
                    stringBuilder = stringBuilder
                        .AppendLine("TPNs not sent.");
                }

                // Excluded lines are listed as given, with no trimming.
                if (excludedLines.Any())
                {
                    stringBuilder = stringBuilder
                        .AppendLine()
                        .AppendLine("Excluded lines:");

                    foreach (var excludedLine in excludedLines)
                    {
                        stringBuilder = stringBuilder
                            .AppendLine($"  '{excludedLine}'");
                    }
                }
                else
                {
                    stringBuilder = stringBuilder
                        .AppendLine("Excluded lines not sent.");
                }

                // Lists only the records actually returned, after excluded, unmatched, empty and
                // unparsable objects were removed.
                if (result.Any())
                {
                    stringBuilder = stringBuilder
                        .AppendLine()
                        .AppendLine("List of transactions:");
                    
                    foreach (var item in result)
                    {
                        stringBuilder = stringBuilder
                            .AppendLine($"  '{item.FileKey}'");
                    }
                }
                else
                {
                    stringBuilder = stringBuilder
                        .AppendLine("No transactions received.");
                }
                
                _logger.Information(stringBuilder.ToString());
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns null, not an empty array, when a setting is missing or any exception occurs,
        /// because SentToS3 then returns default for the array type.
        /// </summary>
        public RemotePaymentData[] GetPayments(AwsSettings settings, string[] excludedLines)
        {
            return SentToS3(settings, client => GetPayments(client, settings, excludedLines));
        }

        /// <summary>
        /// Checks AccessKey, SecretKey and BucketName in that order and stops at the first one that
        /// is null or whitespace, logging it and skipping the action. The client exists only while
        /// the action runs and is disposed afterwards.
        /// </summary>
        public void SentToS3(AwsSettings settings, Action<AmazonS3Client> action)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(settings.AccessKey))
                {
                    _logger.Information("[AWS S3] AccessKey is null or white space.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(settings.SecretKey))
                {
                    _logger.Information("[AWS S3] SecretKey is null or white space.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(settings.BucketName))
                {
                    _logger.Information("[AWS S3] BucketName is null or white space.");
                    return;
                }

                // The region is fixed to us-east-1 whatever bucket is named.
                using var client = new AmazonS3Client(new BasicAWSCredentials(settings.AccessKey, settings.SecretKey), RegionEndpoint.USEast1);

                action(client);
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                // AmazonS3Exception derives from AmazonServiceException, so it has to be caught
                // first. Both are logged at Information, any other exception at Error, and none is
                // rethrown, so the caller cannot tell a failure from a successful action.
                _logger.Information(amazonS3Exception, "[AWS S3] {ErrorMessage}", amazonS3Exception.Message);
            }
            catch (AmazonServiceException amazonServiceException)
            {
                _logger.Information(amazonServiceException, "[AWS S3] {ErrorMessage}", amazonServiceException.Message);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[AWS S3] {ErrorMessage}", exception.Message);
            }
        }

        /// <summary>
        /// Runs the same checks and exception handling as the Action overload, but returns the
        /// action's result, or default(T) after a failed check or any caught exception.
        /// </summary>
        public T SentToS3<T>(AwsSettings settings, Func<AmazonS3Client, T> action)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(settings.AccessKey))
                {
                    _logger.Information("[AWS S3] AccessKey is null or white space.");
                    return default;
                }

                if (string.IsNullOrWhiteSpace(settings.SecretKey))
                {
                    _logger.Information("[AWS S3] SecretKey is null or white space.");
                    return default;
                }

                if (string.IsNullOrWhiteSpace(settings.BucketName))
                {
                    _logger.Information("[AWS S3] BucketName is null or white space.");
                    return default;
                }

                // The result is computed inside the using block, so the client is disposed only
                // after the action has finished.
                using (var client = new AmazonS3Client(new BasicAWSCredentials(settings.AccessKey, settings.SecretKey), RegionEndpoint.USEast1))
                {
                    return action(client);
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                _logger.Information(amazonS3Exception, "[AWS S3] {ErrorMessage}", amazonS3Exception.Message);
                return default;
            }
            catch (AmazonServiceException amazonServiceException)
            {
                _logger.Information(amazonServiceException, "[AWS S3] {ErrorMessage}", amazonServiceException.Message);
                return default;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[AWS S3] {ErrorMessage}", exception.Message);
                return default;
            }
        }

        /// <summary>
        /// Stores content as the body of fileKey, and S3 replaces any existing object with that
        /// key. PutObject exceptions reach the caller. The cache is not updated, so GetFileData can
        /// return the earlier body for up to five minutes.
        /// </summary>
        public void CreateFile(AmazonS3Client client, AwsSettings settings, string fileKey, string content)
        {
            var putRequest = new PutObjectRequest
            {
                ContentBody = content,
                BucketName = settings.BucketName,
                Key = fileKey
            };

            client.PutObject(putRequest);
            
            _logger.Information("[AWS S3] File created {FileKey}", fileKey);
        }

        /// <summary>
        /// Exceptions from DeleteObject reach the caller. The cached body for the key is not
        /// removed, so GetFileData can still return it until the entry expires.
        /// </summary>
        public void DeleteFile(AmazonS3Client client, AwsSettings settings, string fileKey)
        {
            var deleteRequest = new DeleteObjectRequest
            {
                BucketName = settings.BucketName,
                Key = fileKey
            };

            client.DeleteObject(deleteRequest);
            
            _logger.Information("[AWS S3] File deleted {FileKey}", fileKey);
        }

        /// <summary>
        /// Renames as a copy followed by a delete: if CreateFile throws, the original is kept, and
        /// if DeleteFile throws, both keys exist. The body is read through the five-minute cache,
        /// so it can be a copy fetched earlier in that window.
        /// </summary>
        public void RenameFile(AmazonS3Client client, AwsSettings settings, string fileKey, string newFileKey)
        {
            var data = GetFileData(client, settings, fileKey);

            CreateFile(client, settings, newFileKey, data);
            DeleteFile(client, settings, fileKey);
            
            _logger.Information("[AWS S3] File renamed {FileKey} -> {NewFileKey}", fileKey, newFileKey);
        }

        /// <summary>
        /// Follows the continuation tokens, so keys on every page of the listing are returned.
        /// </summary>
        private string[] GetFileNames(AmazonS3Client client, AwsSettings settings)
        {
            // No prefix is set, so every key in the bucket is listed and all filtering happens in
            // GetPayments.
            var listRequest = new ListObjectsV2Request
            {
                BucketName = settings.BucketName
            };

            var response = client.ListObjectsV2(listRequest);
            var keys = response.S3Objects.Select(item => item.Key).ToList();
            while (response.IsTruncated)
            {
                listRequest.ContinuationToken = response.NextContinuationToken;
                response = client.ListObjectsV2(listRequest);
                keys.AddRange(response.S3Objects.Select(item => item.Key));
            }

            return keys
                .ToArray();
        }

        /// <summary>
        /// The cache key joins the method name, both credentials, the bucket and the object key, so
        /// entries are kept apart per account and bucket. On a miss, the factory downloads the
        /// whole body as a string. Each entry expires five minutes after it was added, however
        /// often it is read.
        /// </summary>
        private string GetFileData(AmazonS3Client client, AwsSettings settings, string fileKey)
        {
            return _appCache.GetOrAdd(
                $"{nameof(GetFileData)} {settings.AccessKey} {settings.SecretKey} {settings.BucketName} {fileKey}",
                _ =>
                {
                    var getRequest = new GetObjectRequest
                    {
                        BucketName = settings.BucketName,
                        Key = fileKey
                    };

                    // The response and the reader are both disposed once the body has been read,
                    // which releases the HTTP stream.
                    using (var response = client.GetObject(getRequest))
                    {
                        using (var streamReader = new StreamReader(response.ResponseStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                },
                new MemoryCacheEntryOptions
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(5)
                }
            );
        }

        /// <summary>
        /// Unlike GetFileData, this bypasses the cache and always calls S3. data is set to empty
        /// first so it has a value on every false return; true means a non-empty body was read.
        /// </summary>
        public bool TryGetFileData(AmazonS3Client client, AwsSettings settings, string fileKey, out string data)
        {
            data = string.Empty;
            
            var request = new GetObjectRequest
            {
                BucketName = settings.BucketName,
                Key = fileKey
            };

            try
            {
                using (var response = client.GetObject(request))
                {
                    // A status other than OK returns false without reading the body.
                    if (response.HttpStatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }

                    _logger.Information("[AWS S3] File found {FileKey}", fileKey);

                    using (var streamReader = new StreamReader(response.ResponseStream))
                    {
                        data = streamReader.ReadToEnd();
                    }
                    
                    // An empty object is reported as false, though data then holds the empty
                    // string.
                    if (string.IsNullOrEmpty(data))
                    {
                        _logger.Information("[AWS S3] File was empty {FileKey}", fileKey);
                        return false;
                    }

                    return true;
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                // A missing key reaches this method as an exception from GetObject, so these
                // catches are the usual not-found path; none of them rethrows.
                _logger.Information("[AWS S3] File not found {FileKey}: {ErrorMessage}", fileKey, amazonS3Exception.Message);
                return false;
            }
            catch (AmazonServiceException amazonServiceException)
            {
                _logger.Information("[AWS S3] File not found {FileKey}: {ErrorMessage}", fileKey, amazonServiceException.Message);
                return false;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[AWS S3] There was an error while getting file {FileKey}: {ErrorMessage}", fileKey, exception.Message);
                return false;
            }
        }
    }
}
