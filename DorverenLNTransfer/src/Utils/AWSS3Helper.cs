/*
 * Wraps Amazon S3 listing, download, archive copy, delete, upload and access-check operations for
 * one connection, whose S3 credentials, bucket names and key roots come from messages sent through
 * an LNMessageHandler. Each operation first maps a configured folder to a bucket type and a
 * relative folder with GetRealFolder and GetRealBucketType. It then resolves the bucket and key
 * root, from backend info or from tenant data cached per connection, and takes an S3 client from a
 * per-connection cache that is rebuilt from federation tokens shortly before they expire. Every S3
 * call is wrapped in StartBusy/EndBusy so a replaced client is disposed only once no call is still
 * using it. Most failures are logged and returned as false, null or an empty list instead of being
 * thrown. Non-empty files are uploaded as multipart uploads: a producer starts part uploads into a
 * bounded queue, a consumer awaits them in order, and the upload is then completed or aborted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Dorveren.LN.Transfer;
using Dorveren.LN.Transfer.LN;
using Newtonsoft.Json;

namespace Dorveren.LN.Transfer.Utils
{
    /// <summary>
    /// All caches and the lock are static, so every LNMessageHandler in the process shares them;
    /// entries are told apart only by the connection name plus the bucket type.
    /// </summary>
    public static class AWSS3Helper
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(AWSS3Helper));
        /// <summary>
        /// Keyed by GetConnectionName, so each connection has one client for AppData and one for
        /// TempData. A null value records a failed token request; unlike tenantDataCache, GetClient
        /// retries it on the next call. Only GetClient and UpdateClientCache touch this dictionary,
        /// and both run inside lockObject.
        /// </summary>
        private static Dictionary<string, ExpiringS3Client> clientCache = new Dictionary<string, ExpiringS3Client>();
        /// <summary>
        /// Read and written without lockObject, so concurrent callers may both ask for the tenant
        /// data. A null value is kept, so a failed tenant-data request is never retried for that
        /// connection while the process runs.
        /// </summary>
        private static ConcurrentDictionary<string, TenantDataInfo> tenantDataCache = new ConcurrentDictionary<string, TenantDataInfo>();
        /// <summary>
        /// 5 * 2^20 = 5,242,880 bytes. AddUploadPartsAsync uses it as the default part size, and as
        /// the unit for deciding when 10,000 parts are not enough.
        /// </summary>
        private static readonly long fiveMB = 5 * (long)Math.Pow(2, 20);
        /// <summary>
        /// Serialises every read and write of clientCache, including the blocking federation-token
        /// request made while a client is rebuilt.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// The numeric values matter: AppData is 0 and TempData is 1. Both go into the federation
        /// token request and into the cache key built by GetConnectionName.
        /// </summary>
        public enum BucketType
        {
            AppData,
            TempData
        }

        /// <summary>
        /// Bounded async producer/consumer queue. entrySemaphore counts free slots, so AddAsync
        /// waits once size items are queued. exitSemaphore counts items ready to take, plus the
        /// single extra release made by CompleteAdding.
        /// </summary>
        private class LimitedQueue<T> : IDisposable
        {
            private SemaphoreSlim entrySemaphore;
            private SemaphoreSlim exitSemaphore;
            private ConcurrentQueue<T> queue;
            private bool completed;
            private bool disposed;

            public bool IsCompleted
            {
                get
                {
                    return completed;
                }
            }

            public bool IsEmpty
            {
                get
                {
                    return queue.Count == 0;
                }
            }

            /// <summary>
            /// size is the capacity. With 8, as DoUploadObjectAsync uses, the ninth AddAsync waits
            /// until a TakeAsync frees a slot.
            /// </summary>
            public LimitedQueue(int size)
            {
                queue = new ConcurrentQueue<T>();
                entrySemaphore = new SemaphoreSlim(size);
                exitSemaphore = new SemaphoreSlim(0);
            }

            public async Task AddAsync(T item, CancellationToken cancellationToken = default)
            {
                if (IsCompleted)
                {
                    throw new InvalidOperationException("Cannot add items to completed queue");
                }
                // The slot is taken before the enqueue and the exit count is released only after
                // it, so a TakeAsync woken by an add always finds its item.
                await entrySemaphore.WaitAsync(cancellationToken);
                queue.Enqueue(item);
                exitSemaphore.Release();
            }

            /// <summary>
            /// Throws only when no more items can arrive. If the queue is completed but still holds
            /// items, the call still succeeds. A wait that CompleteAdding ends with nothing queued
            /// returns default(T).
            /// </summary>
            public async Task<T> TakeAsync(CancellationToken cancellationToken = default)
            {
                if (IsCompleted && IsEmpty)
                {
                    throw new InvalidOperationException("Cannot take items from empty and completed queue");
                }
                await exitSemaphore.WaitAsync(cancellationToken);
                T item;
                // TryDequeue fails only when the wake-up came from CompleteAdding with nothing
                // queued. No item left the queue then, so no entry slot is released.
                if (!queue.TryDequeue(out item))
                {
                    return default(T);
                }
                entrySemaphore.Release();
                return item;
            }

            public void CompleteAdding()
            {
                // Only stops later adds. Items already queued can still be taken, and a TakeAsync
                // waiting for an item that will not come is released.
                completed = true;
                exitSemaphore.Release();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Safe to call twice: the disposed flag and the nulled fields stop the semaphores
            /// being disposed again.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }

                if (disposing)
                {
                    if (entrySemaphore != null)
                    {
                        entrySemaphore.Dispose();
                        entrySemaphore = null;
                    }
                    if (exitSemaphore != null)
                    {
                        exitSemaphore.Dispose();
                        exitSemaphore = null;
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// S3 client that remembers when its federation credentials expire and counts calls in
        /// progress, so GetClient can drop it from the cache without cutting off requests that are
        /// still running.
        /// </summary>
        private class ExpiringS3Client : AmazonS3Client
        {
            /// <summary>
            /// Changed only through Interlocked in StartBusy and EndBusy. Each StartBusy in this
            /// class is paired with one EndBusy in a finally block or in a continuation.
            /// </summary>
            private int busyCounter;
            private bool disposeRequested;

            public DateTime Expiration { get; private set; }

            public ExpiringS3Client(AWSCredentials credentials, Amazon.RegionEndpoint region, DateTime expiration)
                : base(credentials, region)
            {
                this.Expiration = expiration;
            }

            public void StartBusy()
            {
                System.Threading.Interlocked.Increment(ref busyCounter);
            }

            /// <summary>
            /// Once disposal has been requested, every finishing call checks again, so the last
            /// busy call to end is the one that disposes the client.
            /// </summary>
            public void EndBusy()
            {
                System.Threading.Interlocked.Decrement(ref busyCounter);
                if (this.disposeRequested)
                {
                    this.DisposeWhenIdle();
                }
            }

            /// <summary>
            /// Called by GetClient after the client has been removed from the cache. It disposes at
            /// once when idle; otherwise EndBusy finishes the job when the counter falls back to 0.
            /// </summary>
            public void DisposeWhenIdle()
            {
                disposeRequested = true;
                if (busyCounter == 0)
                {
                    base.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the cached client for this connection and bucket type, creating or renewing it
        /// first when needed. The result may be null if the token request failed, so every caller
        /// checks it. Because the whole method runs under lockObject, including the blocking token
        /// request in UpdateClientCache, callers for every connection wait while one token is
        /// fetched.
        /// </summary>
        private static ExpiringS3Client GetClient(LNMessageHandler lnMessageHandler, BucketType bucketType)
        {
            string connectionName = GetConnectionName(lnMessageHandler, bucketType);
            string debugMessage = string.Format("Get federation token for connection '{0}'", connectionName);
            lock (lockObject)
            {
                if (clientCache.ContainsKey(connectionName))
                {
                    // client has been created before

                    // retrieve client
                    ExpiringS3Client client = clientCache[connectionName];
                    if (client == null)
                    {
                        // previous call for client creation failed
                        // -> retrieve client again
                        UpdateClientCache(lnMessageHandler, bucketType, debugMessage);
                    }
                    else
                    {
                        TimeSpan liveTime = client.Expiration - DateTime.UtcNow;
                        // Renewal starts 10 minutes before expiry. Example: a token that expires
                        // at 12:05 UTC, checked at 11:58 UTC, has 7 minutes left, so it is
                        // replaced; checked at 11:50 UTC it has 15 minutes left and the cached
                        // client is returned.
                        if (liveTime < TimeSpan.FromMinutes(10))
                        {
                            // token expires soon -> retrieve client again
                            if (liveTime < TimeSpan.Zero)
                            {
                                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, debugMessage + " - cached token has expired -> renewing");
                            }
                            else
                            {
                                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, debugMessage + " - cached token will expire within 10 minutes -> renewing");
                            }
                            clientCache.Remove(connectionName);
                            // If the client is busy then it is marked for later disposal.
                            // As we will create a new client here there should not be
                            // any attempt to use the old client. Disposing the old client
                            // is important to prevent a socket exhaust issue.
                            // https://aws.github.io/aws-sdk-net/unreleased/logging_and_monitoring/troubleshooting_socket_exhaustion.html
                            client.DisposeWhenIdle();
                            UpdateClientCache(lnMessageHandler, bucketType, debugMessage);
                        }
                        else
                        {
                            log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, debugMessage + " - found in cache.");
                            // token is fine -> return from cache
                        }
                    }
                }
                else
                {
                    // client has not been created before -> create and add to cache
                    UpdateClientCache(lnMessageHandler, bucketType, debugMessage);
                }
                // UpdateClientCache has always written this key by now, so the indexer cannot
                // miss; it may still return null.
                return clientCache[connectionName];
            }
        }

        /// <summary>
        /// The "D" format writes the enum as its number. Connection "Prod" gives "Prod_0" for
        /// AppData and "Prod_1" for TempData.
        /// </summary>
        private static string GetConnectionName(LNMessageHandler lnMessageHandler, BucketType bucketType)
        {
            string connectionName = lnMessageHandler.Connection.ConnectionParameters.ConnectionName;
            return string.Format("{0}_{1:D}", connectionName, bucketType);
        }

        /// <summary>
        /// Tenant data is always stored under the AppData key, so both bucket types share one entry
        /// per connection. A response that carries an error message is still non-null, and its
        /// tenantDataInfo is cached as it is.
        /// </summary>
        private static TenantDataInfo getTenantDataInfo(LNMessageHandler lnMessageHandler)
        {
            string connectionName = GetConnectionName(lnMessageHandler, BucketType.AppData);
            string debugMessage = string.Format("Retrieve tenant data  for connection '{0}'", connectionName);
            if (tenantDataCache.ContainsKey(connectionName))
            {
                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, debugMessage + " - found in cache.");
            }
            else
            {
                GetTenantDataResponse getTenantDataResponse = HandleSendMessage<GetTenantDataRequest, GetTenantDataResponse>(lnMessageHandler, new GetTenantDataRequest(), debugMessage);
                if (getTenantDataResponse == null)
                {
                    tenantDataCache[connectionName] = null;
                }
                else
                {
                    tenantDataCache[connectionName] = getTenantDataResponse.tenantDataInfo;
                }
            }
            return tenantDataCache[connectionName];
        }

        /// <summary>
        /// Protocol version 0 takes the bucket from tenant data, which has a single bucket,
        /// whatever bucketType is. Any other version reads the AppData or TempData bucket from
        /// BackendInfo. A null result tells every caller to give up before asking for a client.
        /// </summary>
        private static string GetS3BucketName(LNMessageHandler messageHandler, BucketType bucketType)
        {
            if (messageHandler.BackendInfo.ProtocolVersion == 0)
            {
                TenantDataInfo tenantData = getTenantDataInfo(messageHandler);
                if (tenantData != null)
                {
                    return tenantData.s3bucket;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return bucketType == BucketType.AppData ? messageHandler.BackendInfo.AppDataS3Bucket : messageHandler.BackendInfo.TempS3Bucket;
            }
        }

        /// <summary>
        /// Picks the key root in the same way as GetS3BucketName. The root is the first segment of
        /// every object key built below.
        /// </summary>
        private static string GetS3Key(LNMessageHandler messageHandler, BucketType bucketType)
        {
            if (messageHandler.BackendInfo.ProtocolVersion == 0)
            {
                TenantDataInfo tenantData = getTenantDataInfo(messageHandler);
                if (tenantData != null)
                {
                    return tenantData.s3key;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return bucketType == BucketType.AppData ? messageHandler.BackendInfo.AppDataS3Key : messageHandler.BackendInfo.TempS3Key;
            }
        }

        /// <summary>
        /// Returns the part of the KMS key ARN after its last "/". For example,
        /// "arn:aws:kms:eu-west-1:111:key/abcd-12" gives "abcd-12". An ARN without "/" gives an
        /// empty string.
        /// </summary>
        private static string GetKmsKeyID(LNMessageHandler messageHandler, BucketType bucketType = BucketType.AppData)
        {
            string kmsKeyArn = string.Empty;
            if (messageHandler.BackendInfo.ProtocolVersion == 0)
            {
                TenantDataInfo tenantData = getTenantDataInfo(messageHandler);
                if (tenantData != null)
                {
                    kmsKeyArn = tenantData.kmskeyarn;
                }
            }
            else
            {
                kmsKeyArn = messageHandler.BackendInfo.KMSKeyARN;
            }
            int index = kmsKeyArn.LastIndexOf("/");
            if (index > -1)
            {
                return kmsKeyArn.Substring(index + 1);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends one request and waits for it synchronously. It returns null when sending throws,
        /// and otherwise returns the response, even one with an ErrorMessage, which is only logged.
        /// Callers must check both null and the fields they need.
        /// </summary>
        private static Response HandleSendMessage<Request, Response>(LNMessageHandler lnMessageHandler, Request request, string message) where Request : LNRequest where Response : LNResponse
        {
            Response response = null;
            try
            {
                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message + " - init.");
                var task = lnMessageHandler.SendMessageAsync<Request, Response>(request);
                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message + " - start.");
                // .Result blocks the calling thread; a failure arrives as an AggregateException,
                // which the catch below logs through GetAllMessages.
                response = task.Result;
                if (string.IsNullOrEmpty(response.ErrorMessage))
                {
                    log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message + " - end.");
                }
                else
                {
                    log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message + " - failure.  Error in response: {0}", response.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message + " - failure.  Exception: {0}", ex.GetAllMessages());
            }
            return response;
        }

        /// <summary>
        /// Asks the backend for a federation token for this bucket type and stores a new client
        /// under the connection key. A missing response or token stores null, which GetClient
        /// retries on its next call.
        /// </summary>
        private static void UpdateClientCache(LNMessageHandler lnMessageHandler, BucketType bucketType, string debugMessage)
        {
            string connectionName = GetConnectionName(lnMessageHandler, bucketType);
            GetFederationTokenRequest getFederationTokenRequest = new GetFederationTokenRequest();
            getFederationTokenRequest.bucketType = (int)bucketType;
            GetFederationTokenResponse getFederationTokenResponse = HandleSendMessage<GetFederationTokenRequest, GetFederationTokenResponse>(lnMessageHandler, getFederationTokenRequest, debugMessage);
            if (getFederationTokenResponse == null || getFederationTokenResponse.federationToken == null)
            {
                clientCache[connectionName] = null;
            }
            else
            {
                FederationToken federationToken = getFederationTokenResponse.federationToken;
                SessionAWSCredentials sessionCredentials = new SessionAWSCredentials(federationToken.AccessKeyId, federationToken.SecretAccessKey, federationToken.SessionToken);
                RegionEndpoint regionEndpoint = RegionEndpoint.GetBySystemName(getFederationTokenResponse.federationToken.RegionCode);
                // RoundtripKind keeps the offset or "Z" in the text, and ToUniversalTime then
                // gives a UTC value that GetClient compares with DateTime.UtcNow.
                DateTime expiration = DateTime.Parse(getFederationTokenResponse.federationToken.Expiration, null, DateTimeStyles.RoundtripKind).ToUniversalTime();
                log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "New federation token expires at {0}", expiration.ToLocalTime().ToString("HH:mm"));

                ExpiringS3Client s3Client = new ExpiringS3Client(sessionCredentials, regionEndpoint, expiration);
                clientCache[connectionName] = s3Client;
            }
        }

        public static async Task<List<string>> GetFilesForDownloadAsync(LNMessageHandler lnMessageHandler, DownloadFolder folder)
        {
            return await DoGetFilesForDownloadAsync(lnMessageHandler, folder.SourceFolder, BucketType.AppData);
        }
        
        /// <summary>
        /// Strips the storage prefix from a configured folder and turns backslashes into "/".
        /// "AWS_S3\in\orders" becomes "in/orders": Substring(7) drops the 6-character prefix and
        /// its separator. "AWS_S3_admin/k1/out" with a TempS3Key ending in "/k1" becomes "out":
        /// Substring(13) drops the 12-character prefix and its separator, and then "k1/" is
        /// removed. Folders without either prefix are returned unchanged apart from the slashes.
        /// </summary>
        private static string GetRealFolder(LNMessageHandler messageHandler, string folder)
        {
            folder = folder.Replace("\\", "/");
            // The admin test must come first, because "aws_s3_admin" also starts with "aws_s3" and
            // would otherwise be cut after 7 characters and go to the AppData bucket.
            if (folder.ToLower().StartsWith("aws_s3_admin"))
            {
                folder = folder.Substring(13);
                if (messageHandler.BackendInfo.TempS3Key != null)
                {
                    // Only the last segment of TempS3Key has to follow the admin prefix. Any other
                    // first segment throws instead of being read against the wrong key.
                    var key = messageHandler.BackendInfo.TempS3Key.Substring(messageHandler.BackendInfo.TempS3Key.LastIndexOf("/") + 1);
                    if (folder.StartsWith(key))
                    {
                        folder = folder.Substring(key.Length + 1);
                    }
                    else
                    {
                        throw new InvalidOperationException("AWS_S3_admin is not followed by " + key + " folder");
                    }
                }
            }
            else if (folder.ToLower().StartsWith("aws_s3"))
            {
                folder = folder.Substring(7);
            }

            return folder;
        }

        /// <summary>
        /// Must be given the original folder, not the GetRealFolder output, because the prefix
        /// decides the bucket. An unprefixed folder keeps the bucket type the caller passed.
        /// </summary>
        private static BucketType GetRealBucketType(string folder, BucketType bt)
        {
            if (folder.ToLower().StartsWith("aws_s3_admin"))
            {
                bt = BucketType.TempData;
            }
            else if (folder.ToLower().StartsWith("aws_s3"))
            {
                bt = BucketType.AppData;
            }

            return bt;
        }

        public static async Task<List<string>> DoGetFilesForDownloadAsync(LNMessageHandler lnMessageHandler, string sFolder, BucketType bucketType)
        {
            log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Retrieving files in download folder '{0}'", sFolder);
            string folder = GetRealFolder(lnMessageHandler, sFolder);
            bucketType = GetRealBucketType(sFolder, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            if (s3bucket == null)
            {
                return new List<string>();
            }
            // Example: key root "t1" and folder "in" give prefix "t1/in/". With the "/" delimiter
            // only direct children are listed, and deeper keys are grouped into common prefixes.
            ListObjectsV2Request request = new ListObjectsV2Request
            {
                BucketName = s3bucket,
                Prefix = s3key + "/" + folder + "/",
                Delimiter = "/"
            };
            var allFiles = await listObjectsAsync(lnMessageHandler, request, bucketType, false);
            // Keys ending in "/" are folder placeholder objects, not files, so they are dropped
            // from the file list.
            allFiles = allFiles.Where(name => !name.EndsWith("/")).ToList();
            if (allFiles.Count > 0)
            {
                log.InfoFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Found {0} files in download folder '{1}'", allFiles.Count, sFolder);
            }
            else
            {
                log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "No files found in download folder '{0}'", sFolder);
            }
            return allFiles;
        }

        public static async Task<List<string>> DoGetFoldersForDownloadAsync(LNMessageHandler lnMessageHandler, string sFolder, BucketType bucketType)
        {
            log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Retrieving folders in download folder '{0}'", sFolder);
            string folder = GetRealFolder(lnMessageHandler, sFolder);
            bucketType = GetRealBucketType(sFolder, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            if (s3bucket == null)
            {
                return new List<string>();
            }
            ListObjectsV2Request request = new ListObjectsV2Request
            {
                BucketName = s3bucket,
                Prefix = s3key + "/" + folder + "/",
                Delimiter = "/"
            };
            var matchingObjects = await listObjectsAsync(lnMessageHandler, request, bucketType, true);
            // Common prefixes returned by S3 end with the delimiter, so this keeps the folder
            // names that listObjectsAsync produced.
            matchingObjects = matchingObjects.Where(name => name.EndsWith("/")).ToList();
            if (matchingObjects.Count > 0)
            {
                log.InfoFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Found {0} folders in download folder '{1}'", matchingObjects.Count, sFolder);
            }
            else
            {
                log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "No folders found in download folder '{0}'", sFolder);
            }
            return matchingObjects;
        }

        /// <summary>
        /// Pages through ListObjectsV2 and returns names relative to the request prefix: common
        /// prefixes when getFolders is true, object keys otherwise. An exception ends the listing
        /// and returns what was collected so far, so callers may get a partial list.
        /// </summary>
        private static async Task<List<string>> listObjectsAsync(LNMessageHandler lnMessageHandler, ListObjectsV2Request request, BucketType bucketType, bool getFolders)
        {
            if (GetS3BucketName(lnMessageHandler, bucketType) == null)
            {
                return new List<string>();
            }
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return new List<string>();
            }
            List<string> result = new List<string>();
            try
            {
                s3client.StartBusy();
                ListObjectsV2Response response;
                do
                {
                    response = await s3client.ListObjectsV2Async(request);
                    if (!response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        string message = string.Format("List objects failed: HTTP request returned '{0}'", response.HttpStatusCode.ToString());
                        log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                    }
                    if (getFolders)
                    {
                        foreach (string item in response.CommonPrefixes)
                        {
                            // The request prefix is removed, so "t1/in/sub/" becomes "sub/". The
                            // entry equal to the prefix itself becomes empty and is skipped.
                            string filename = item.Replace(response.Prefix, "");
                            if (!string.IsNullOrEmpty(filename))
                            {
                                result.Add(filename);
                            }
                        }
                    }
                    else
                    {
                        foreach (S3Object item in response.S3Objects)
                        {
                            string filename = item.Key.Replace(response.Prefix, "");
                            if (!string.IsNullOrEmpty(filename))
                            {
                                result.Add(filename);
                            }
                        }
                    }
                    // The request object is changed in place so the next iteration asks for the
                    // following page. A non-OK status also ends the loop, after it has been
                    // logged.
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated && response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK));
            }
            catch (Exception e)
            {
                log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to list S3 objects", e);
            }
            finally
            {
                s3client.EndBusy();
            }
            return result;
        }

        public static async Task<bool> DownloadObjectAsync(LNMessageHandler lnMessageHandler, DownloadFolder folder, string filePath)
        {
            return await DoDownloadObjectAsync(lnMessageHandler, folder, filePath, BucketType.AppData);
        }
        
        public static async Task<bool> DownloadTempObjectAsync(LNMessageHandler messageHandler, DownloadFolder folder, string filePath)
        {
            return await DoDownloadObjectAsync(messageHandler, folder, filePath, BucketType.TempData);
        }
        
        /// <summary>
        /// Downloads one object from the source folder into the target folder. It returns true on
        /// success, and also for a name ending in "/", which is treated as a folder and not
        /// fetched.
        /// </summary>
        private static async Task<bool> DoDownloadObjectAsync(LNMessageHandler lnMessageHandler, DownloadFolder folder, string filePath, BucketType bucketType)
        {
            if (filePath.EndsWith("/"))
            {
                return true;
            }
            string sFolder = GetRealFolder(lnMessageHandler, folder.SourceFolder);
            bucketType = GetRealBucketType(folder.SourceFolder, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            if (s3bucket == null)
            {
                return false;
            }
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return false;
            }
            GetObjectRequest request = new GetObjectRequest
            {
                BucketName = s3bucket,
                Key = s3key + "/" + sFolder + "/" + filePath
            };
            GetObjectResponse response = null;
            try
            {
                s3client.StartBusy();
                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Download from S3 " + filePath);
                response = await s3client.GetObjectAsync(request);
                if (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                {
                    string destination = Path.Combine(folder.TargetFolder, filePath);
                    // Path.Combine returns filePath itself when it is rooted, and ".." segments
                    // survive the combine. This check rejects any name whose full path falls
                    // outside TargetFolder before anything is written.
                    if (!IsWithinFolder(folder.TargetFolder, destination))
                    {
                        string message = string.Format("Object '{0}' resolves to a location outside the target folder", filePath);
                        log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                        return false;
                    }
                    if (!folder.DoOverwrite)
                    {
                        // Without overwrite, the file is written to the path that
                        // FileHelper.CreateUniqueEmptyFile returns instead of the combined one.
                        destination = FileHelper.CreateUniqueEmptyFile(destination);
                    }
                    try
                    {
                        await response.WriteResponseStreamToFileAsync(destination, false, CancellationToken.None);
                        log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Download oke");
                        return true;
                    }
                    catch (Exception e) // writing to local file error
                    {
                        string message = string.Format("Writing object '{0}' failed. Error: {1}", destination, e.GetAllMessages());
                        log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                        return false;
                    }
                }
                else
                {
                    string message = string.Format("Get object on {0} failed: HTTP request returned '{1}'", filePath, response.HttpStatusCode.ToString());
                    log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                    return false;
                }
            }
            catch (Exception e)
            {
                // There was an exception (usually AmazonS3Exception). Log the error to the LN log file.
                log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to download S3 object", e);
                return false;
            }
            finally
            {
                response?.Dispose();
                s3client.EndBusy();
            }
        }

        /// <summary>
        /// Compares full paths, case-insensitively, with a trailing separator added to the base.
        /// Target "C:\in" and name "..\x.txt" resolve to "C:\x.txt", which does not start with
        /// "C:\in\", so it is rejected. The separator also stops "C:\inbox\a" from matching
        /// "C:\in". An empty base means the current directory.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the file overload, filePath here holds the prefixed folder and the object name
        /// together, and the whole string goes through GetRealFolder to form the key. It returns
        /// null for names ending in "/", for a missing bucket or client, and on any failure.
        /// </summary>
        public static async Task<Stream> DoDownloadObjectAsync(LNMessageHandler lnMessageHandler, string filePath, BucketType bucketType)
        {
            if (filePath.EndsWith("/"))
            {
                return null;
            }
            string sFolder = GetRealFolder(lnMessageHandler, filePath);
            bucketType = GetRealBucketType(filePath, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            if (s3bucket == null)
            {
                return null;
            }
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return null;
            }
            GetObjectRequest request = new GetObjectRequest
            {
                BucketName = s3bucket,
                Key = s3key + "/" + sFolder
            };
            try
            {
                s3client.StartBusy();
                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Download from S3 " + filePath);
                GetObjectResponse response = await s3client.GetObjectAsync(request);
                if (response.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    // The response is not disposed here, so the caller owns the returned stream
                    // and must dispose it.
                    return response.ResponseStream;
                }
                else
                {
                    string message = string.Format("Get object on {0} failed: HTTP request returned '{1}'", filePath, response.HttpStatusCode.ToString());
                    log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                    return null;
                }
            }
            catch (Exception e)
            {
                // There was an exception (usually AmazonS3Exception). Log the error to the LN log file.
                log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to download S3 object", e);
                return null;
            }
            finally
            {
                s3client.EndBusy();
            }
        }

        public static async Task<bool> CopyDownloadedObjectToArchiveAsync(LNMessageHandler lnMessageHandler, DownloadFolder folder, string filePath)
        {
            return await DoCopyDownloadedObjectToArchiveAsync(lnMessageHandler, folder, filePath, BucketType.AppData);
        }

        /// <summary>
        /// Copies the object from the source folder to the archive folder inside the same bucket
        /// and key root, with KMS encryption. The key id always comes from GetKmsKeyID's AppData
        /// default. Only the source folder decides the bucket type.
        /// </summary>
        private static async Task<bool> DoCopyDownloadedObjectToArchiveAsync(LNMessageHandler lnMessageHandler, DownloadFolder folder, string filePath, BucketType bucketType)
        {
            string folderSource = GetRealFolder(lnMessageHandler, folder.SourceFolder);
            bucketType = GetRealBucketType(folder.SourceFolder, bucketType);
            string folderArchive = GetRealFolder(lnMessageHandler, folder.ArchiveFolder);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            string kmsKeyID = GetKmsKeyID(lnMessageHandler);
            if (s3bucket == null)
            {
                return false;
            }
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return false;
            }
            CopyObjectRequest request = new CopyObjectRequest
            {
                SourceBucket = s3bucket,
                SourceKey = s3key + "/" + folderSource + "/" + filePath,
                DestinationBucket = s3bucket,
                DestinationKey = s3key + "/" + folderArchive + "/" + filePath,
                ServerSideEncryptionMethod = ServerSideEncryptionMethod.AWSKMS,
                ServerSideEncryptionKeyManagementServiceKeyId = kmsKeyID
            };
            try
            {
                s3client.StartBusy();
                CopyObjectResponse response = await s3client.CopyObjectAsync(request);
                if (response.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    return true;
                }
                else
                {
                    string message = string.Format("Copy object '{0}' to '{1}' failed: HTTP request returned '{2}'", folder.SourceFolder + "/" + filePath, folder.ArchiveFolder + "/" + filePath, response.HttpStatusCode.ToString());
                    log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                    return false;
                }
            }
            catch (Exception e)
            {
                // There was an exception (usually AmazonS3Exception). Log the error to the LN log file.
                log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to copy S3 object", e);
                return false;
            }
            finally
            {
                s3client.EndBusy();
            }
        }

        public static async Task<bool> DeleteDownloadedObjectAsync(LNMessageHandler lnMessageHandler, DownloadFolder folder, string filePath)
        {
            return await DoDeleteDownloadedObjectAsync(lnMessageHandler, folder.SourceFolder, filePath, BucketType.AppData);
        }
        
        public static async Task<bool> DeleteDownloadedTempObjectAsync(LNMessageHandler messageHandler, DownloadFolder folder, string filePath)
        {
            return await DoDeleteDownloadedObjectAsync(messageHandler, folder.SourceFolder, filePath, BucketType.TempData);
        }
        
        /// <summary>
        /// Both folder and file name form the key. Because sFolder still carries any AWS_S3 prefix,
        /// it also chooses the bucket type.
        /// </summary>
        public static async Task<bool> DoDeleteDownloadedObjectAsync(LNMessageHandler lnMessageHandler, string sFolder, string filePath, BucketType bucketType)
        {
            string folder = GetRealFolder(lnMessageHandler, sFolder);
            bucketType = GetRealBucketType(sFolder, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            if (s3bucket == null)
            {
                return false;
            }
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return false;
            }
            DeleteObjectRequest request = new DeleteObjectRequest
            {
                BucketName = s3bucket,
                Key = s3key + "/" + folder + "/" + filePath
            };
            try
            {
                s3client.StartBusy();
                log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Delete from S3 " + filePath);
                DeleteObjectResponse response = await s3client.DeleteObjectAsync(request);
                // A delete counts as done only on 204 No Content. Any other status, even another
                // success code, returns false.
                if (response.HttpStatusCode.Equals(HttpStatusCode.NoContent))
                {
                    log.Debug(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Delete oke");
                    return true;
                }
                else
                {
                    string message = string.Format("Deleting file '{0}' failed: HTTP request returned '{1}'", sFolder + "/" + filePath, response.HttpStatusCode.ToString());
                    log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, message);
                    return false;
                }
            }
            catch (Exception e)
            {
                // There was an exception (usually AmazonS3Exception). Log the error to the LN log file.
                log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to delete S3 object", e);
                return false;
            }
            finally
            {
                s3client.EndBusy();
            }
        }

        public static async Task<bool> UploadObjectAsync(LNMessageHandler lnMessageHandler, UploadFolder folder, string filePath)
        {
            return await DoUploadObjectAsync(lnMessageHandler, folder, filePath, BucketType.AppData);
        }
        
        public static async Task<bool> UploadTempObjectAsync(LNMessageHandler messageHandler, UploadFolder folder, string filePath)
        {
            return await DoUploadObjectAsync(messageHandler, folder, filePath, BucketType.TempData);
        }
        
        /// <summary>
        /// Uploads SourceFolder/filePath to the key root plus the target folder. Empty files are
        /// written with one PutObject; all others go through a multipart upload that is aborted if
        /// completing it fails or anything throws.
        /// </summary>
        private static async Task<bool> DoUploadObjectAsync(LNMessageHandler lnMessageHandler, UploadFolder folder, string filePath, BucketType bucketType)
        {
            string folderTarget = GetRealFolder(lnMessageHandler, folder.TargetFolder);
            bucketType = GetRealBucketType(folder.TargetFolder, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string kmsKeyId = GetKmsKeyID(lnMessageHandler);

            if (s3bucket == null)
            {
                return false;
            }
            string s3key = GetS3Key(lnMessageHandler, bucketType) + "/" + folderTarget + "/" + filePath;
            string sourcePath = Path.Combine(folder.SourceFolder, filePath);
            // A length of 0 would make the part loop in AddUploadPartsAsync queue no parts, so
            // empty files are created directly with an empty stream.
            if (new FileInfo(sourcePath).Length == 0)
            {
                ExpiringS3Client client = GetClient(lnMessageHandler, bucketType);
                return await CreateEmptyObjectAsync(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, client, s3bucket, s3key);
            }

            // Start a multipart upload
            CancellationTokenSource ctSource = new CancellationTokenSource();
            string uploadId = await InitiateUploadAsync(lnMessageHandler, s3bucket, s3key, kmsKeyId, bucketType, ctSource.Token);
            
            if (uploadId == null)
            {
                return false;
            }
            
            // A capacity of 8 limits how far starting part uploads can run ahead of the consumer
            // that awaits them.
            LimitedQueue<Task<UploadPartResponse>> taskQueue = new LimitedQueue<Task<UploadPartResponse>>(8);
            try
            {
                Task adding = AddUploadPartsAsync(lnMessageHandler, taskQueue, uploadId, s3bucket, s3key, sourcePath, bucketType, ctSource.Token);
                Task<List<UploadPartResponse>> consume = HandleUploadPartsAsync(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, taskQueue, sourcePath, ctSource.Token);
                // A failed part ends the consume loop: the add loop, which may be waiting for a
                // slot, is then cancelled.
                await Task.WhenAny(adding, consume);
                // The producer catches its own errors, so a faulted consume is the only failure
                // seen here. Cancelling makes the producer stop and call CompleteAdding, which
                // lets the await below finish.
                if (consume.IsFaulted)
                {
                    ctSource.Cancel();
                }
                // Wait for the add loop to finish before moving on.
                // The consume loop will also finish as soon as the add loop has marked
                // the queue as completed.
                await adding;
                // At this point we can assume the queue is completed and empty.
                List<UploadPartResponse> responses = await consume;
                // Commit upload
                var success = await CompleteUploadAsync(lnMessageHandler, uploadId, s3bucket, s3key, bucketType, responses);
                if (!success)
                {
                    await AbortUploadAsync(lnMessageHandler, s3bucket, s3key, uploadId, bucketType);
                }
                return success;
            }
            catch (Exception ex)
            {
                // Abort the upload
                log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Error during multipart upload: {0}", ex.GetAllMessages());
                ctSource.Cancel();
                // Blocks until the abort request ends, so the uploaded parts are discarded before
                // false is returned.
                AbortUploadAsync(lnMessageHandler, s3bucket, s3key, uploadId, bucketType).Wait();

                return false;
            }
            finally
            {
                ctSource.Dispose();
                taskQueue.Dispose();
            }
        }

        /// <summary>
        /// Writes a zero-byte object with a single PutObject. It returns false for a null client, a
        /// non-OK status or an exception.
        /// </summary>
        private static async Task<bool> CreateEmptyObjectAsync(string conn, ExpiringS3Client s3client, string s3bucket, string s3key)
        {
            if (s3client == null)
            {
                return false;
            }
            PutObjectRequest request = new PutObjectRequest
            {
                BucketName = s3bucket,
                Key = s3key,
                InputStream = Stream.Null
            };

            try
            {
                s3client.StartBusy();
                PutObjectResponse response = await s3client.PutObjectAsync(request);
                if (response.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    return true;
                }
                else
                {
                    string message = string.Format("Failed to upload empty file '{0}' to S3 bucket '{1}': HTTP request returned '{2}'", s3key, s3bucket, response.HttpStatusCode.ToString());
                    log.Error(conn, message);
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error(conn, "Failed to upload empty file", e);
                return false;
            }
            finally
            {
                s3client.EndBusy();
            }
        }

        /// <summary>
        /// Starts a multipart upload with KMS encryption and returns its upload id. It returns null
        /// when no client is available, when the call throws, or when the status is not OK.
        /// </summary>
        private static async Task<string> InitiateUploadAsync(LNMessageHandler lnMessageHandler, string s3bucket, string s3key, string kmsKeyId, BucketType bucketType, CancellationToken cancellationToken)
        {
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return null;
            }
            InitiateMultipartUploadRequest initiateMultipartUploadRequest = new InitiateMultipartUploadRequest
            {
                BucketName = s3bucket,
                Key = s3key,
                ServerSideEncryptionMethod = ServerSideEncryptionMethod.AWSKMS,
                ServerSideEncryptionKeyManagementServiceKeyId = kmsKeyId
            };

            InitiateMultipartUploadResponse initResponse = null;

            try
            {
                s3client.StartBusy();
                initResponse = await s3client.InitiateMultipartUploadAsync(initiateMultipartUploadRequest);
                if (initResponse == null)
                {
                    log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to initiate multipart upload");
                    return null;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to initiate multipart upload: {0}", e.GetAllMessages());
                return null;
            }
            finally
            {
                s3client.EndBusy();
            }

            // The status is checked after the finally block, so EndBusy has already run; only the
            // response object is used from here on.
            if (!initResponse.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
            {
                log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Initiate multipart upload failed with status {0}", initResponse.HttpStatusCode);
                return null;
            }
            return initResponse.UploadId;
        }

        /// <summary>
        /// Cuts the file into parts of partSize bytes, starts each part upload and queues the
        /// running task in file order, then marks the queue complete. A cancelled token stops new
        /// parts but still reaches CompleteAdding, which is what releases the consumer.
        /// </summary>
        private static async Task AddUploadPartsAsync(LNMessageHandler lnMessageHandler, LimitedQueue<Task<UploadPartResponse>> taskQueue, string uploadId, string s3bucket, string s3key, string sourcePath, BucketType bucketType, CancellationToken cancellationToken)
        {
            long contentLength = new FileInfo(sourcePath).Length;
            long partSize = fiveMB;
            // S3 allows at most 10,000 parts. Above 10,000 * 5,242,880 = 52,428,800,000 bytes, the
            // file is split into 10,000 equal parts instead: 60,000,000,000 bytes gives partSize =
            // 6,000,000. A 12,582,912-byte file keeps 5 MB parts and gets three parts, starting at
            // 0, 5,242,880 and 10,485,760.
            if (contentLength > 10000 * fiveMB)
            {
                // To keep below the maximum of 10,000 parts, increase the part size
                partSize = (long)Math.Ceiling(contentLength / 10000.0D);
            }
            long filePosition = 0;
            int partNumber = 1;

            while (filePosition < contentLength)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                UploadPartRequest uploadRequest = new Amazon.S3.Model.UploadPartRequest
                {
                    BucketName = s3bucket,
                    Key = s3key,
                    UploadId = uploadId,
                    PartNumber = partNumber,
                    PartSize = partSize,
                    FilePath = sourcePath,
                    FilePosition = filePosition
                };
                // The client is fetched again for every part, so a token renewed during a long
                // upload is used by the later parts.
                ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
                Task<UploadPartResponse> uploading = null;
                try
                {
                    log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Starting upload of part {0} for file {1}", partNumber, sourcePath);
                    s3client.StartBusy();
                    uploading = s3client.UploadPartAsync(uploadRequest, cancellationToken);
                    // The upload is already running before AddAsync may wait for a free slot, so
                    // the wait holds back only the start of the next part.
                    await taskQueue.AddAsync(uploading, cancellationToken);
                }
                catch (Exception e)
                {
                    log.Error(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to start uploading S3 object", e);
                }
                finally
                {
                    // EndBusy runs once the part's upload finishes, so a renewed client is not
                    // disposed while its parts are still uploading.
                    if (uploading == null)
                        s3client.EndBusy();
                    else
                        uploading.ContinueWith(t => s3client.EndBusy());
                }
                partNumber++;
                filePosition += partSize;
            }
            // Reached after the last part or after cancellation, so the consumer loop can end once
            // the queue is empty.
            taskQueue.CompleteAdding();
        }

        /// <summary>
        /// Awaits the queued part tasks in the order they were added, so the responses come back in
        /// part-number order. A failing part, or a cancelled TakeAsync, is logged and rethrown,
        /// which faults this task.
        /// </summary>
        private static async Task<List<UploadPartResponse>> HandleUploadPartsAsync(string conn, LimitedQueue<Task<UploadPartResponse>> taskQueue, string sourcePath, CancellationToken cancellationToken)
        {
            List<UploadPartResponse> responses = new List<UploadPartResponse>();
            while (!taskQueue.IsCompleted || !taskQueue.IsEmpty)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    Task<UploadPartResponse> part = await taskQueue.TakeAsync(cancellationToken);
                    if (part == null)
                    {
                        // A null task means TakeAsync was woken by CompleteAdding with nothing
                        // queued, so every part has been collected.
                        break;
                    }
                    UploadPartResponse uploadResponse = await part;
                    log.DebugFormat(conn, "Completed upload of part {0} of file {1}", uploadResponse.PartNumber, sourcePath);
                    responses.Add(uploadResponse);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat(conn, "Error when uploading a part: {0}", ex.GetAllMessages());
                    throw;
                }
            }
            return responses;
        }

        private static async Task<bool> CompleteUploadAsync(LNMessageHandler lnMessageHandler, string uploadId, string s3bucket, string s3key, BucketType bucketType, 
            List<UploadPartResponse> responses)
        {
            CompleteMultipartUploadRequest completeRequest = new CompleteMultipartUploadRequest
            {
                BucketName = s3bucket,
                Key = s3key,
                UploadId = uploadId
            };
            // Every part's ETag must be given to complete the upload, and the parts list comes
            // from the consumer's ordered responses.
            completeRequest.AddPartETags(responses);
            
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return false;
            }

            try
            {
                s3client.StartBusy();
                CompleteMultipartUploadResponse completeUploadResponse =
                        await s3client.CompleteMultipartUploadAsync(completeRequest);
                if (completeUploadResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    return true;
                }
                else
                {
                    log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to complete multipart upload, status = {0}", completeUploadResponse.HttpStatusCode);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to complete multipart upload: {0}", ex.GetAllMessages());
            }
            finally
            {
                s3client.EndBusy();
            }
            return false;
        }

        /// <summary>
        /// Discards the parts of an upload. The outcome is only logged, so callers learn nothing
        /// about whether the abort worked.
        /// </summary>
        private static async Task AbortUploadAsync(LNMessageHandler lnMessageHandler, string bucketName, string key, string uploadId, BucketType bucketType)
        {
            AbortMultipartUploadRequest abortMPURequest = new AbortMultipartUploadRequest
            {
                BucketName = bucketName,
                Key = key,
                UploadId = uploadId
            };
            // Abort does not create a new task in the task queue so we don't wrap this in taskQueue.AddAsync()
            ExpiringS3Client s3client = GetClient(lnMessageHandler, bucketType);
            if (s3client == null)
            {
                return;
            }
            try
            {
                s3client.StartBusy();
                AbortMultipartUploadResponse abortResponse = await s3client.AbortMultipartUploadAsync(abortMPURequest);
                log.DebugFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Abort multipart upload ended with status {0}", abortResponse.HttpStatusCode);
            }
            catch (Exception ex)
            {
                log.ErrorFormat(lnMessageHandler.Connection.ConnectionParameters.ConnectionName, "Abort multipart upload failed: {0}", ex.GetAllMessages());
            }
            finally
            {
                s3client.EndBusy();
            }
        }

        public static async Task<List<string>> ListFoldersAsync(LNMessageHandler lnMessageHandler, TransferFolder transferFolder, string parentFolder)
        {
            return await DoListFoldersAsync(lnMessageHandler, transferFolder, parentFolder, BucketType.AppData);
        }
        
        /// <summary>
        /// Lists the subfolder names under parentFolder inside the transfer folder's source. Names
        /// come back relative to that prefix with their trailing "/", for example "sub/" for
        /// "t1/in/parent/sub/".
        /// </summary>
        public static async Task<List<string>> DoListFoldersAsync(LNMessageHandler lnMessageHandler, TransferFolder transferFolder, string parentFolder, BucketType bucketType)
        {
            string folder = GetRealFolder(lnMessageHandler, transferFolder.SourceFolder);
            bucketType = GetRealBucketType(transferFolder.SourceFolder, bucketType);
            string s3bucket = GetS3BucketName(lnMessageHandler, bucketType);
            string s3key = GetS3Key(lnMessageHandler, bucketType);
            if (s3bucket == null)
            {
                return new List<string>();
            }
            ListObjectsV2Request request = new ListObjectsV2Request
            {
                BucketName = s3bucket,
                Prefix = s3key + "/" + folder + "/" + parentFolder + "/",
                Delimiter = "/"
            };
            return await listObjectsAsync(lnMessageHandler, request, bucketType, true);
        }

        /// <summary>
        /// Probes a folder with a GET and then a PUT of an empty object at the folder key. A
        /// successful PUT returns at once with Exists, IsWritable and IsS3Accessible set. A missing
        /// bucket or key root, or no client, returns the status with every flag still false.
        /// </summary>
        internal static async Task<FolderStatus> CheckAccessAsync(LNMessageHandler messageHandler, CloudStorageType storageType, string folderPath)
        {
            FolderStatus status = new FolderStatus
            {
                Exists = false,
                IsUnknown = false,
                IsWritable = false,
                LibraryUnavailable = false,
                IsS3Accessible = false,
                UseS3 = 1
            };

            // S3 storage starts on AppData and anything else on TempData; a prefix on folderPath
            // can still override this in GetRealBucketType.
            BucketType bucketType = storageType == CloudStorageType.S3 ? BucketType.AppData : BucketType.TempData;
            string folder = GetRealFolder(messageHandler, folderPath);
            bucketType = GetRealBucketType(folderPath, bucketType);
            string s3bucket = GetS3BucketName(messageHandler, bucketType);
            string s3key = GetS3Key(messageHandler, bucketType);

            if (string.IsNullOrEmpty(s3bucket) || string.IsNullOrEmpty(s3key))
            {
                return status;
            }

            // An empty folderPath probes the key root itself, for example "t1/". Otherwise the
            // folder key ends with "/", for example "t1/in/".
            string key = string.IsNullOrEmpty(folderPath) ? s3key + "/" : s3key + "/" + folder + "/";

            GetObjectRequest request = new GetObjectRequest
            {
                BucketName = s3bucket,
                Key = key
            };
            GetObjectResponse response = null;

            ExpiringS3Client s3client = GetClient(messageHandler, bucketType);
            if (s3client == null)
            {
                return status;
            }

            try
            {
                log.Debug(messageHandler.Connection.ConnectionParameters.ConnectionName,
                    "Calling GetObjectAsync, bucket=" + request.BucketName + " and key=" + request.Key);

                s3client.StartBusy();

                // A failed GET is only logged at debug level, because the PUT below can still
                // prove the folder exists and can be written.
                try
                {
                    response = await s3client.GetObjectAsync(request);

                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        status.Exists = true;
                        status.IsS3Accessible = true;
                    }
                    else
                    {
                        log.DebugFormat(messageHandler.Connection.ConnectionParameters.ConnectionName, "GET request for S3 location failed with HTTP status {0}", response.HttpStatusCode.ToString());
                    }
                }
                catch (Exception e)
                {
                    log.DebugFormat(messageHandler.Connection.ConnectionParameters.ConnectionName, "GET request for S3 location failed with exception: {0}", e.Message);
                }

                PutObjectRequest putRequest = new PutObjectRequest
                {
                    BucketName = s3bucket,
                    Key = bucketType == BucketType.TempData ? s3key + "/" : s3key + "/" + folder + "/",
                    InputStream = Stream.Null
                };
                PutObjectResponse putResponse = null;
                try
                {
                    putResponse = await s3client.PutObjectAsync(putRequest);

                    if (putResponse.HttpStatusCode == HttpStatusCode.OK)
                    {
                        status.Exists = true;
                        status.IsWritable = true;
                        status.IsUnknown = false;
                        status.IsS3Accessible = true;
                        return status;
                    }
                    else
                    {
                        log.DebugFormat(messageHandler.Connection.ConnectionParameters.ConnectionName, "PUT request for S3 location failed with HTTP status {0}", putResponse.HttpStatusCode.ToString());
                    }
                }
                catch (Exception e)
                {
                    log.DebugFormat(messageHandler.Connection.ConnectionParameters.ConnectionName, "PUT request for S3 location failed with exception: {0}", e.Message);
                }

                // Reached only when the PUT did not succeed. The status may still show Exists from
                // the GET, with IsWritable false.
                log.ErrorFormat(messageHandler.Connection.ConnectionParameters.ConnectionName, "CheckAccess failed for '{0}' S3 bucket", bucketType.ToString());
            }
            finally
            {
                response?.Dispose();
                s3client.EndBusy();
            }
            return status;
        }
    }
}
