/*
 * Moves audio and document files between local disk and Amazon S3 through TransferUtility and the
 * S3 client. Bucket names are chosen by schema version. Every transfer runs inside
 * AwsS3OperationExecutor.Execute, which supplies the client. Upload and download-to-file have
 * variants that log any exception and return false, while the OrThrow and byte-array methods let
 * exceptions reach the caller.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using ZalreLia.Enumes;

namespace ZalreLia.Models
{
    class S3Manager : IDisposable
    {
        public S3Manager(SchemaVersionEnum version)
        {
        }

        public static string GetSoundBucket(SchemaVersionEnum version)
        {
            return version switch
            {
                SchemaVersionEnum.Lite => "sounds.lite.example",
                SchemaVersionEnum.ObnoZa2019 => "sounds.legacy.example",
                _ => "sounds.full.example",
            };
        }
        /// <summary>
        /// TrimEnd drops the trailing slash from each name. A version not listed here yields an
        /// empty string, whereas GetSoundBucket's default arm covers Full and every other value.
        /// </summary>
        public static string GetImageBucket(SchemaVersionEnum version)
        {
            return version switch
            {
                SchemaVersionEnum.Full => "documents.full.example/".TrimEnd('/'),
                SchemaVersionEnum.Lite => "documents.lite.example/".TrimEnd('/'),
                SchemaVersionEnum.ObnoZa2019 => "documents.legacy.example/".TrimEnd('/'),
                _ => string.Empty,
            };
        }

        public bool S3UploadFile(string bucket, string filePath, string key)
        {
            var result = true;
            try
            {
                S3UploadFileOrThrow(bucket, filePath, key);
            }
            catch (Exception e)
            {
                result = false;
                Infrastructure.Logging.ClsLog.Error(e);
            }

            return result;
        }

        public void S3UploadFileOrThrow(string bucket, string filePath, string key)
        {
            S3UploadFileOrThrow(bucket, filePath, key, null);
        }

        /// <summary>
        /// The cancel check runs each time the delegate runs, before Upload starts. Cancellation
        /// requested while Upload is running is not observed here.
        /// </summary>
        internal void S3UploadFileOrThrow(string bucket, string filePath, string key, Func<bool>? shouldCancel)
        {
            ZalreLia.Services.Networking.AwsS3OperationExecutor.Execute(client =>
            {
                using var fileTransferUtility = new TransferUtility(client);
                if (shouldCancel?.Invoke() == true)
                {
                    throw new OperationCanceledException();
                }
                fileTransferUtility.Upload(filePath, bucket, key);
            });
        }

        public bool S3DownloadFile(string bucket, string filePath, string key)
        {
            bool result = true;
            string? temporaryPath = null;
            try
            {
                // A null key returns false without logging, but an empty key is still sent to S3.
                if (key != null)
                {
                    var directory = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    // The object is written to a unique sibling file, such as x.wav.download-<32
                    // hex digits>.tmp, and moved over filePath only after Download finishes. A
                    // failed download therefore leaves filePath as it was.
                    temporaryPath = $"{filePath}.download-{Guid.NewGuid():N}.tmp";
                    ZalreLia.Services.Networking.AwsS3OperationExecutor.Execute(client =>
                    {
                        // Starts each run of the delegate from an empty path rather than from a
                        // leftover partial file.
                        if (File.Exists(temporaryPath))
                        {
                            File.Delete(temporaryPath);
                        }
                        using var fileTransferUtility = new TransferUtility(client);
                        fileTransferUtility.Download(temporaryPath, bucket, key);
                    });
                    File.Move(temporaryPath, filePath, true);
                    // Cleared so the finally block doesn't try to delete a file that now lives at
                    // filePath.
                    temporaryPath = null;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception e)
            {
                result = false;
                Infrastructure.Logging.ClsLog.Error(e);
            }
            finally
            {
                // A failed deletion is only logged as a warning, so cleanup never changes the
                // method's true or false result.
                if (!string.IsNullOrEmpty(temporaryPath) && File.Exists(temporaryPath))
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (Exception cleanupException)
                    {
                        Infrastructure.Logging.ClsLog.Warn(
                            "Failed to delete temporary S3 download file: "
                            + cleanupException.Message);
                    }
                }
            }

            return result;
        }

        public byte[] S3DownloadBytes(string bucket, string key)
        {
            if (string.IsNullOrWhiteSpace(bucket))
            {
                throw new ArgumentException("S3 bucket is required.", nameof(bucket));
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("S3 key is required.", nameof(key));
            }

            return ZalreLia.Services.Networking.AwsS3OperationExecutor.Execute(client =>
            {
                // Blocks on the async call and buffers the whole object in memory. S3 and network
                // errors propagate to the caller.
                using var response = client.GetObjectAsync(new Amazon.S3.Model.GetObjectRequest
                {
                    BucketName = bucket,
                    Key = key,
                }).GetAwaiter().GetResult();
                using var memoryStream = new MemoryStream();
                response.ResponseStream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            });
        }

        public void Dispose()
        {
        }
    }

    public class S3UploadAudioData
    {
        public bool addRemarkAudioComplete = false;
        public LangEnumes lang;
        public int remarkId;
        public DateTime speachedAt;
        public string remarkText = string.Empty;
        public string audioId = string.Empty;
        public string audioPath = string.Empty;
        public byte[] audio_buff;
    }
}
