using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System;
using Azure.Storage;
using System.IO;

namespace MELSARIX.Tools.BlobStorage.Library
{
	/// <summary>
    /// Class for common methods when using Azure Blob Storage.
    /// </summary>
    public class BlobStorageHelper
    {
        private string className = "MELSARIX.Tools.BlobStorage.LibraryBlobStorageHelper";
        private string blobStorageConnectionString { get; set; }
        protected ILogger logger { get; set; }
        private long transferSizeInBytes { get; set; }

        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="blobStorageConnectionString">Mandatory: The blobItem storage connection string.</param>
        /// <param name="logger">Optional: Logging functionality.</param>
        /// <param name="transferSizeInBytes">Optional: Parameter indicating transfer size in bytes. Default is 100MB (104,857,600 bytes)</param>
        /// <exception cref="ArgumentException"></exception>
        public BlobStorageHelper(string blobStorageConnectionString, ILogger logger = null, long transferSizeInBytes = (1024 * 1024 * 100))
        {
            string methodName = "Constructor";
            LogEntry(methodName, "ENTERED");
            if (string.IsNullOrWhiteSpace(blobStorageConnectionString))
            {
                string errorText = $"{methodName} - Argument 'blobStorageConnectionString' must be a valid blobItem storage connection string in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                throw new ArgumentException(errorText, nameof(blobStorageConnectionString));
            }
            this.blobStorageConnectionString = blobStorageConnectionString;
            this.logger = logger;
            this.transferSizeInBytes = transferSizeInBytes;
            LogEntry(methodName, "EXITED");
        }

        /// <summary>
        /// Method administrating entry logging.
        /// </summary>
        /// <param name="methodname">Name of method.</param>
        /// <param name="entry">Log entry.</param>
        private void LogEntry(string methodname, string entry)
        {
            logger?.Information($"{className}.{methodname} - {entry}");
        }

        /// <summary>
        /// Method administrating error logging.
        /// </summary>
        /// <param name="entry">Log entry.</param>
        /// <param name="methodname">Name of method.</param>
        private void LogException(string entry, string methodname)
        {
            logger?.Error($"{className}.{methodname} - {entry}");
        }

        /// <summary>
        /// Method administrating warning logging.
        /// </summary>
        /// <param name="entry">Log entry.</param>
        /// <param name="methodname">Name of method.</param>
        private void LogWarning(string entry, string methodname)
        {
            logger?.Warning($"{className}.{methodname} - {entry}");
        }

        #region Container
        /// <summary>
        /// Method for retrieving the blobItem service client to the blobItem storage.
        /// </summary>
        /// <returns>A new instance of the BlobServiceClient class.</returns>
        public BlobServiceClient GetBlobServiceClient()
        {
            string methodName = nameof(GetBlobServiceClient);
            LogEntry(methodName, "ENTERED");

            LogEntry(methodName, "EXITED");
            return new BlobServiceClient(blobStorageConnectionString);
        }

        /// <summary>
        /// Method for retrieving the client for a blobItem container.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <returns>A new instance of the BlobContainerClient class.</returns>
        public BlobContainerClient GetBlobContainerClient(string containerName)
        {
            string methodName = nameof(GetBlobContainerClient);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'containerName' must be a valid blob storage connection string in function '{className}.{methodName}'.", nameof(containerName));
            }
            // The existence check is skipped when the lowercased connection string already
            // contains the container name; otherwise every container in the account is listed, and
            // an unknown name raises an ArgumentException.
            if (!blobStorageConnectionString.ToLower().Contains(containerName))
            {
                // This lists every container in the account, so each call costs one listing round
                // trip before the container client is returned.
                List<string> containers = GetBlobServiceClient().GetBlobContainers().Select(item => item.Name).ToList();
                if (!containers.Contains(containerName))
                {
                    string errText = $"{methodName} - A container with the provide name does not exist.";
                    LogException(errText, methodName);
                    throw new ArgumentException(errText, nameof(containerName)); 
                }
            }
            
            LogEntry(methodName, "EXITED");
            // A new BlobServiceClient is created here as well, separate from the one used for the
            // existence check above.
            return GetBlobServiceClient().GetBlobContainerClient(containerName);
        }
        #endregion

        #region MetaData
        /// <summary>
        /// Method for adding/updating metadata for a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The unique id of the blobItem.</param>
        /// <param name="metaData">Optional: A dictionary with the metadata for this blobItem.</param>
        public void SetMetaData(string containerName, Guid id, Dictionary<string, string> metaData)
        {
            string methodName = nameof(SetMetaData);
            LogEntry(methodName, "ENTERED");


            // Guid ids are stored as 32 hex digits with no hyphens ("N" format). Every Guid
            // overload uses this same form so that ids match names written by the string
            // overloads.
            SetMetaData(containerName, id.ToString("N"), metaData);

            LogEntry(methodName, "EXITED");
        }

        /// <summary>
        /// Method for adding/updating metadata for a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem.</param>
        /// <param name="metaData">Optional: A dictionary with the metadata for this blobItem.</param>
        public void SetMetaData(string containerName, string name, Dictionary<string, string> metaData)
        {
            string methodName = nameof(SetMetaData);
            LogEntry(methodName, "ENTERED");

            // A null or empty dictionary returns before any storage call is made.
            if (metaData == null || metaData.Count == 0)
            {
                LogEntry(methodName, "EXITED");
                return;
            }

            // The current metadata is read first and merged, because SetMetadata replaces the
            // blob's whole metadata set. Writing only the new pairs would drop keys already on the
            // blob.
            Dictionary<string, string> md = GetMetaData(containerName, name);
            // A null result means the blob does not exist (404 or 410), so nothing is written and
            // no error is raised.
            if (md == null)
            {
                LogEntry(methodName, "EXITED");
                return;
            }
            foreach (KeyValuePair<string, string> item in metaData)
            {
                // Keys given by the caller overwrite existing values. Keys not given keep their
                // stored value. For example, stored {a=1,b=2} merged with {b=3,c=4} becomes
                // {a=1,b=3,c=4}.
                if (md.ContainsKey(item.Key)) md[item.Key] = item.Value;
                else md.Add(item.Key, item.Value);
            }
            GetBlobContainerClient(containerName).GetBlockBlobClient(name).SetMetadata(md);

            LogEntry(methodName, "EXITED");
        }


        /// <summary>
        /// Method for retrieving metadata for a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The unique id of the blobItem.</param>
        /// <returns>A Dictionary with the metadata for this blobItem.</returns>
        /// <exception cref="RequestFailedException"></exception>
        public Dictionary<string, string> GetMetaData(string containerName, Guid id)
        {
            string methodName = nameof(GetMetaData);
            LogEntry(methodName, "ENTERED");

            Dictionary<string, string> result = GetMetaData(containerName, id.ToString("N"));
            LogEntry(methodName, "EXITED");
            return result;
        }

        /// <summary>
        /// Method for retrieving metadata for a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem.</param>
        /// <returns>A Dictionary with the metadata for this blobItem.</returns>
        /// <exception cref="RequestFailedException"></exception>
        public Dictionary<string, string> GetMetaData(string containerName, string name)
        {
            string methodName = nameof(GetMetaData);
            LogEntry(methodName, "ENTERED");

            try
            {
                LogEntry(methodName, "EXITED");
                // Only block blobs are addressed. The metadata is copied into a new Dictionary, so
                // callers can change the result without touching the stored blob until it is
                // written back with SetMetadata.
                return GetBlobContainerClient(containerName).GetBlockBlobClient(name).GetProperties()?.Value?.Metadata?.ToDictionary(item => item.Key, item => item.Value);
            }
            catch (RequestFailedException ex)
            {
                // A missing blob (404) or a gone resource (410) yields null instead of an
                // exception. All other storage failures are rethrown unchanged.
                if (ex.Status == 410 || ex.Status == 404)
                {
                    LogEntry(methodName, "EXITED");
                    return null;
                }
                LogEntry(methodName, "EXITED");
                throw;
            }
            
        }

        /// <summary>
        /// Method for returning the mime type of a particular Blob
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The unique id of the blobItem.</param>
        /// <returns>The mime type as a string. if the blob has no metadata OR the metadata contains no key for mimetype, an empty string is returned.</returns>
        public string GetMimeType(string containerName, Guid id)
        {
            string methodName = nameof(GetMimeType);
            LogEntry(methodName, "ENTERED");

            LogEntry(methodName, "EXITED");
            return GetMimeType(containerName, id.ToString("N"));
        }

        /// <summary>
        /// Method for returning the mime type of a particular Blob
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem.</param>
        /// <returns>The mime type as a string. if the blob has no metadata OR the metadata contains no key for mimetype, an empty string is returned.</returns>
        public string GetMimeType(string containerName, string name)
        {
            string methodName = nameof(GetMimeType);
            LogEntry(methodName, "ENTERED");

            Dictionary<string, string> md = GetMetaData(containerName, name);
            // The content type is kept in the blob's "mimetype" metadata key. The lookup is
            // case-sensitive on the dictionary returned by GetMetaData.
            if (md != null && md.ContainsKey("mimetype"))
            {
                LogEntry(methodName, "EXITED");
                return md["mimetype"];
            }
            LogEntry(methodName, "EXITED");
            return string.Empty;
        }

        /// <summary>
        /// Reads the content type from an already listed record without a storage call. ListBlobs
        /// uses this to filter many records cheaply.
        /// </summary>
        public string GetMimeType(BlobRecord blobRecord)
        {
            string methodName = nameof(GetMimeType);
            LogEntry(methodName, "ENTERED");

            // MetaData must not be null here. Records built from listings with BlobTraits.All
            // carry the metadata dictionary.
            if(blobRecord.MetaData.ContainsKey("mimetype"))
            {
                LogEntry(methodName, "EXITED");
                return blobRecord.MetaData["mimetype"];
            }
            LogEntry(methodName, "EXITED");
            return string.Empty;
        }

        #endregion 

        #region WriteBlobFile
        /// <summary>
        /// Method for creating a BlobFile object to be used in upload of a blobFile.
        /// </summary>
        /// <param name="name">Mandatory: The name of the blob.</param>
        /// <param name="data">Mandatory: the data as a byte array.</param>
        /// <param name="mimeType">Mandatory: The mime type.</param>
        /// <param name="fileName">Optional: Filename.</param>
        /// <param name="metaData">Optional: Metadata.</param>
        /// <returns>The created blob file record.</returns>
        public BlobFile CreateBlobFile(string name, byte[] data, string mimeType, string fileName = null, Dictionary<string, string> metaData = null)
        {
            string methodName = nameof(CreateBlobFile);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(name))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'name' must be a valid blobItem name in function '{className}.{methodName}'.", nameof(name));
            }

            if(data == null || data.Length == 0)
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'data' must be a valid and not empty byte array in function '{className}.{methodName}'.", nameof(data));
            }

            if(string.IsNullOrWhiteSpace(mimeType))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'mimeType' must be a valid mime-type string in function '{className}.{methodName}'.", nameof(mimeType));
            }

            // A non-blank fileName is stored under the "filename" metadata key and replaces any
            // earlier value. A dictionary is created when none is given, and a caller-supplied
            // dictionary is changed in place.
            if(!string.IsNullOrWhiteSpace(fileName))
            {
                if (metaData == null) metaData = new Dictionary<string, string>();
                if (metaData.ContainsKey("filename"))
                {
                    metaData.Remove("filename");
                }
                metaData.Add("filename", fileName);
            }

            BlobFile blobFile = new BlobFile { ID = name };
            // FileName is never null on the returned object. A blank or missing name becomes an
            // empty string, while the metadata stays as given, which may be null.
            blobFile.FileName = fileName ?? string.Empty;
            blobFile.MimeType = mimeType;
            blobFile.Payload = data;
            blobFile.Metadata = metaData;

            LogEntry(methodName, "EXITED");
            return blobFile;
        }

        
        /// <summary>
        /// Method for adding a blob to a blobItem storage container.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="blobFile">The blob file record to upload.</param>
        /// <returns>True if the upload succeeded - False if not.</returns>
        public async Task<bool> AddBlobAsync(string containerName, BlobFile blobFile)
        {
            string methodName = nameof(AddBlobAsync);
            LogEntry(methodName, "ENTERED");

            bool result = false;
            string errorText = "";
            // The check for an empty file runs before any network call and throws instead of
            // returning false, unlike an upload failure.
            if (blobFile.IsEmpty)
            {
                errorText = $"Uploading an empty blob file is not allowed in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new InvalidOperationException(errorText);
            }           

            (result, errorText) = await AddBlobDetailAsync(containerName, blobFile.ID, blobFile.Payload, blobFile.MimeType, blobFile.Metadata).ConfigureAwait(false);

            LogEntry(methodName, "EXITED");
            return result;
        }

        /// <summary>
        /// Method for adding a blob to a blobItem storage container.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The id of the blobItem to upload.</param>
        /// <param name="data">Mandatory: The data for the blobItem to upload.</param>
        /// <param name="mimeType">Mandatory: The mime-type as a string.</param>
        /// <param name="metaData">Optional: A dictionary with metadata for the blobItem.</param>
        /// <returns>True if the upload succeeded - False if not.</returns>
        public async Task<bool> AddBlobAsync(string containerName, Guid id, byte[] data, string mimeType, Dictionary<string, string> metaData = null)
        {
            string methodName = nameof(AddBlobAsync);
            LogEntry(methodName, "ENTERED");

            (bool result, _) = await AddBlobDetailAsync(containerName, id.ToString("N"), data, mimeType, metaData).ConfigureAwait(false);

            LogEntry(methodName, "EXITED");
            return result;
        }

        /// <summary>
        /// Method for adding a blob to a blobItem storage container.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem to upload.</param>
        /// <param name="data">Mandatory: The data for the blobItem to upload.</param>
        /// <param name="mimeType">Mandatory: The mime-type as a string.</param>
        /// <param name="metaData">Optional: A dictionary with metadata for the blobItem.</param>
        /// <returns>True if the upload succeeded - False if not.</returns>
        public async Task<bool> AddBlobAsync(string containerName, string name, byte[] data, string mimeType, Dictionary<string, string> metaData = null)
        {
            string methodName = nameof(AddBlobAsync);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                string errorText = $"Argument 'containerName' must be a valid container name in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(containerName));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                string errorText = $"Argument 'name' must be a valid blobItem name in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(name));
            }
            if (data == null || data.Length == 0)
            {
                string errorText = $"Argument 'data' must be a valid and not empty byte array in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(data));
            }
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                string errorText = $"Argument 'mimeType' must be a valid mime-type string in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(mimeType));
            }

            // Surrounding whitespace is trimmed from the blob name on upload. Reads by name trim
            // too, but CheckBlobAsync, DeleteBlobAsync and GetMetaData use the name as given.
            BlockBlobClient blobClient = GetBlobContainerClient(containerName).GetBlockBlobClient(name.Trim());

            BlobUploadOptions options = GetUploadOptions();
            // Caller metadata is copied into a fresh dictionary. A duplicate key cannot occur
            // here, because the source is itself a dictionary.
            if (metaData != null && metaData.Count > 0)
            {
                foreach (string key in metaData.Keys)
                {
                    options.Metadata.Add(key, metaData[key]);
                }
            }
            // "mimetype" is always set last from the mimeType argument and overrides any
            // "mimetype" entry in the caller's metadata.
            if(options.Metadata.ContainsKey("mimetype")) options.Metadata.Remove("mimetype");
            options.Metadata.Add("mimetype", mimeType);

            MemoryStream stream = ByteArrayToStream(data);
            try
            {
                // UploadAsync with these options overwrites an existing blob of the same name.
                await blobClient.UploadAsync(stream, options).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                string errorText = $"Error on uploading blob file in function '{className}.{methodName}'.";
                errorText += $"\r\n{GetExceptionDetailText(ex, "ex")}";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                return false;
            }
            finally
            {
                // The stream is closed on both success and failure, so the data buffer is released
                // after every attempt.
                stream.Close();
            }

            LogEntry(methodName, "EXITED");
            return true;
        }

        /// <summary>
        /// Method for adding a blob to a blobItem storage container.
        /// Returns any error message as a result along withn the true/false indicator.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem to upload.</param>
        /// <param name="data">Mandatory: The data for the blobItem to upload.</param>
        /// <param name="mimeType">Mandatory: The mime-type as a string.</param>
        /// <param name="metaData">Optional: A dictionary with metadata for the blobItem.</param>
        /// <returns>True and an empty text if the upload succeeded - False and the error text if not.</returns>
        public async Task<(bool Result, string StatusMessage)> AddBlobDetailAsync(string containerName, string name, byte[] data, string mimeType, Dictionary<string, string> metaData = null)
        {
            // The log name is shared with AddBlobAsync, so log lines from both methods appear
            // under the same method name.
            string methodName = nameof(AddBlobAsync);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                string errorText = $"Argument 'containerName' must be a valid container name in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(containerName));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                string errorText = $"Argument 'name' must be a valid blobItem name in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(name));
            }
            if (data == null || data.Length == 0)
            {
                string errorText = $"Argument 'data' must be a valid and not empty byte array in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(data));
            }
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                string errorText = $"Argument 'mimeType' must be a valid mime-type string in function '{className}.{methodName}'.";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                throw new ArgumentException(errorText, nameof(mimeType));
            }

            BlockBlobClient blobClient = GetBlobContainerClient(containerName).GetBlockBlobClient(name.Trim());

            BlobUploadOptions options = GetUploadOptions();
            if (metaData != null && metaData.Count > 0)
            {
                foreach (string key in metaData.Keys)
                {
                    options.Metadata.Add(key, metaData[key]);
                }
            }
            if (options.Metadata.ContainsKey("mimetype")) options.Metadata.Remove("mimetype");
            options.Metadata.Add("mimetype", mimeType);

            // Same steps as AddBlobAsync, except that the error text is returned with the result
            // instead of being discarded.
            MemoryStream stream = ByteArrayToStream(data);
            try
            {
                await blobClient.UploadAsync(stream, options).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                string errorText = $"Error on uploading blob file in function '{className}.{methodName}'.";
                errorText += $"\r\n{GetExceptionDetailText(ex, "ex")}";
                LogException(errorText, methodName);
                LogEntry(methodName, "EXITED");
                // On failure the text holds the message, stack trace, exception data and inner
                // exception details built by GetExceptionDetailText.
                return (false, errorText);
            }
            finally
            {
                stream.Close();
            }

            LogEntry(methodName, "EXITED");
            // The empty string on success lets callers check errorText without a null test.
            return (true, "");
        }

        /// <summary>
        /// Each upload gets its own options and metadata dictionary, so concurrent uploads never
        /// share one metadata instance.
        /// </summary>
        private BlobUploadOptions GetUploadOptions()
        {
            return new BlobUploadOptions
            {
                Metadata = new Dictionary<string, string>(),
                TransferOptions = GetTransferOptions()
            };
        }

        /// <summary>
        /// The initial and maximum transfer size are both set to the configured size (default
        /// 104,857,600 bytes = 100 MB). A 250 MB blob is therefore moved in three parts of at most
        /// 100 MB, with up to 50 parts in flight at once.
        /// </summary>
        private StorageTransferOptions GetTransferOptions()
        {
            return new StorageTransferOptions
            {
                InitialTransferSize = this.transferSizeInBytes,
                MaximumTransferSize = this.transferSizeInBytes,
                MaximumConcurrency = 50
            };
        }

        #endregion

        #region ReadBlobFile
        /// <summary>
        /// Method for reading the content of a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The unique id of the blobItem</param>
        /// <returns>An array of bytes with the content of the blobItem.</returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="RequestFailedException"></exception>
        public async Task<byte[]> ReadBlobAsync(string containerName, Guid id)
        {
            string methodName = nameof(ReadBlobAsync);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'containerName' must be a valid blobItem container name in function '{className}.{methodName}'.", nameof(containerName));
            }

            byte[] data = null;

            BlockBlobClient blobClient = GetBlobContainerClient(containerName).GetBlockBlobClient(id.ToString("N"));
            if (blobClient != null)
            {
                MemoryStream memoryStream = new MemoryStream();
                try
                {
                    // Download uses the same transfer sizes and concurrency as upload. The call
                    // cannot be cancelled, because CancellationToken.None is passed.
                    await blobClient.DownloadToAsync(memoryStream, transferOptions: GetTransferOptions(), cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                catch (RequestFailedException ex)
                {
                    // A missing blob is reported as an ArgumentException on 'id'. Other storage
                    // errors are rethrown as they are.
                    if (ex.Status == 404)
                    {
                        LogEntry(methodName, "EXITED");
                        throw new ArgumentException($"Argument 'id' must be a valid blobItem id in function '{className}.{methodName}'.", nameof(id));
                    }
                    LogEntry(methodName, "EXITED");
                    throw;
                }

                // ToArray copies the whole buffer no matter the position, so resetting it does not
                // change the result.
                memoryStream.Position = 0;
                data = memoryStream.ToArray();
                memoryStream.Close();
            }


            LogEntry(methodName, "EXITED");
            return data;
        }
        /// <summary>
        /// Method for reading the content of a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem.</param>
        /// <returns>An array of bytes with the content of the blobItem.</returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="RequestFailedException"></exception>
        public async Task<byte[]> ReadBlobAsync(string containerName, string name)
        {
            string methodName = nameof(ReadBlobAsync);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'containerName' must be a valid blobItem container name in function '{className}.{methodName}'.", nameof(containerName));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'name' must be a valid blobItem name in function '{className}.{methodName}'.", nameof(name));
            }

            byte[] data = null;

            BlockBlobClient blobClient = GetBlobContainerClient(containerName).GetBlockBlobClient(name.Trim());
            if (blobClient != null)
            {
                MemoryStream memoryStream = new MemoryStream();
                try
                {
                    await blobClient.DownloadToAsync(memoryStream, transferOptions: GetTransferOptions(), cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                catch (RequestFailedException ex)
                {
                    // A 404 becomes an ArgumentException naming the blob and the container. Other
                    // RequestFailedException statuses are rethrown as they are.
                    if (ex.Status == 404)
                    {
                        LogEntry(methodName, "EXITED");
                        throw new ArgumentException($"The requested blob item with the name '{name}' does not exist in the container '{containerName}'. The error occurred in function '{className}.{methodName}'.", nameof(name));
                    }
                    LogEntry(methodName, "EXITED");
                    throw;
                }

                memoryStream.Position = 0;
                // The returned array is a copy of the stream's contents, so closing the stream
                // afterwards leaves the data intact.
                data = memoryStream.ToArray();
                memoryStream.Close();
            }


            LogEntry(methodName, "EXITED");
            return data;
        }
        #endregion

        #region Check
        /// <summary>
        /// Method for checking if a blobItem exists in a blobItem container.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The unique id of the blobItem.</param>
        /// <returns>True if the blobItem exists - False if not.</returns>
        /// <exception cref="ArgumentException"></exception>
        public async Task<bool> CheckBlobAsync(string containerName, Guid id)
        {
            string methodName = nameof(CheckBlobAsync);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'containerName' must be a valid blobItem container name in function '{className}.{methodName}'.", nameof(containerName));
            }
            // Guid.Empty is rejected as an id before any storage call.
            if (id == Guid.Empty)
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'id' must be a valid blobItem id in function '{className}.{methodName}'.", nameof(id));
            }

            bool doesExist = true;
            try
            {
                // ExistsAsync already reports a missing blob as false. The 404 handler below also
                // covers a 404 raised from the call itself.
                doesExist = (await GetBlobContainerClient(containerName).GetBlobClient(id.ToString("N")).ExistsAsync().ConfigureAwait(false)).Value;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                doesExist = false;
            }

            LogEntry(methodName, "EXITED");
            return doesExist;
        }
        /// <summary>
        /// Method for checking if a blobItem exists in a blobItem container.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The name of the blobItem.</param>
        /// <returns>True if the blobItem exists - False if not.</returns>
        /// <exception cref="ArgumentException"></exception>
        public async Task<bool> CheckBlobAsync(string containerName, string name)
        {
            string methodName = nameof(CheckBlobAsync);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'containerName' must be a valid blobItem container name in function '{className}.{methodName}'.", nameof(containerName));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'name' must be a valid blobItem name in function '{className}.{methodName}'.", nameof(name));
            }

            bool exists = true;
            // The synchronous Exists call is run on a thread-pool thread so the caller can await
            // it. The "EXITED" log entry is written from inside that work item.
            return await Task.Run(() =>
            {
                try
                {
                    // The name is not trimmed here, so " a" and "a" are looked up as different
                    // blobs, while uploads store the trimmed name.
                    Response<bool> response = GetBlobContainerClient(containerName).GetBlobClient(name).Exists();
                    exists = response.Value;
                }
                catch (RequestFailedException ex) when (ex.Status == 404)
                {
                    exists = false;
                }

                LogEntry(methodName, "EXITED");
                return exists;
            }).ConfigureAwait(false);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Method for deleting a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Mandatory: The blobItem id.</param>
        public async Task DeleteBlobAsync(string containerName, Guid id)
        {
            string methodName = nameof(DeleteBlobAsync);
            LogEntry(methodName, "ENTERED");

            await DeleteBlobAsync(containerName, id.ToString("N")).ConfigureAwait(false);

            LogEntry(methodName, "EXITED");
        }

        /// <summary>
        /// Method for deleting a blobItem.
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="name">Mandatory: The blobItem name</param>
        public async Task DeleteBlobAsync(string containerName, string name)
        {
            string methodName = nameof(DeleteBlobAsync);
            LogEntry(methodName, "ENTERED");

            // Deleting a blob that does not exist succeeds silently. Snapshots of the blob are
            // removed together with it.
            await GetBlobContainerClient(containerName).GetBlockBlobClient(name).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots).ConfigureAwait(false);

            LogEntry(methodName, "EXITED");
        }
        #endregion

        #region List
        
        /// <summary>
        /// Method for list the available blobs based on a number of input factors
        /// </summary>
        /// <param name="containerName">Mandatory: Name of the blobItem container.</param>
        /// <param name="id">Optional: The id of one or more blobs. If not found or null, id is not a factor</param>
        /// <param name="name">Optional: The name of one or more blobs. If not found or null, name is not a factor</param>
        /// <param name="mimeTypes">Optional: Listing of one or more mimitypes. If not found or null, mime-type is not a factor</param>
        /// <param name="createdAfter">Optional: DateTime used to indicate the created on date of the blob. Used to list blobs created after the datetime. If not found or null, date is not a factor</param>
        /// <param name="createdBefore">Optional: DateTime used to indicate the created on date of the blob. Used to list blobs created before the datetime. If not found or null, date is not a factor</param>
        /// <param name="metaData">Optional: MetaData key/value combination that the blobs should match. If not found or null, metaData is not a factor</param>
        /// <param name="leaseState"> Optional: State if the blob is leased or not</param>
        /// <param name="leaseStatus"> Optional: Status of the lease</param>
        /// <returns>A list with the blob records matching the input factors.</returns>
        public List<BlobRecord> ListBlobs(
            string containerName, 
            LeaseState? leaseState = LeaseState.Available, 
            LeaseStatus? leaseStatus = LeaseStatus.Unlocked, 
            Guid? id = null, 
            string name = null, 
            List<string> mimeTypes = null,     
            DateTime? createdAfter = null, 
            DateTime? createdBefore = null, 
            Dictionary<string, string> metaData = null)
        {
            string methodName = nameof(ListBlobs);
            LogEntry(methodName, "ENTERED");

            // The whole container is listed with metadata and all states, and filtering happens in
            // memory. Cost grows with the container size, not with the number of matches.
            List<BlobRecord> blobRecordList = ListBlobsInternal(containerName);

            if (blobRecordList.Count == 0)
            {
                LogEntry(methodName, "EXITED");
                return blobRecordList;
            }

            // Filter by id - if an id is given
            if (id.HasValue)
            {
                // The id is matched exactly against the hyphen-less "N" form of the Guid.
                blobRecordList = blobRecordList.Where(item => item.Name == id.Value.ToString("N")).ToList();
            }

            //Filter by name
            if (!string.IsNullOrWhiteSpace(name))
            {
                // A leading or trailing '*' turns the name into a case-sensitive substring match,
                // and every '*' is removed. For example, "*inv*" keeps "2023inv01", and "a*b*"
                // becomes the substring "ab".
                if (name.StartsWith("*") || name.EndsWith("*"))
                {
                    name = name.Replace("*", string.Empty);
                    blobRecordList = blobRecordList.Where(item => item.Name.Contains(name.Trim())).ToList();
                }
                else
                { blobRecordList = blobRecordList.Where(item => item.Name == name.Trim()).ToList(); }           
            }

            // Filter by mime-type
            if (mimeTypes != null && mimeTypes.Count > 0)
            {
                // A blob without a "mimetype" key yields an empty string, so it only matches when
                // the list contains "".
                blobRecordList = blobRecordList.Where(item => mimeTypes.Contains(GetMimeType(item))).ToList();
            }

            // Filter by created before
            if (createdBefore.HasValue)
            {
                // Only the calendar dates are compared, with the time dropped. createdBefore
                // 2024-03-10 15:00 keeps blobs created on the 9th or earlier and drops every blob
                // from the 10th. Blobs with no creation time are always excluded.
                blobRecordList = blobRecordList.Where(item => (item.BlobItemProperties.CreatedOn.HasValue) && (item.BlobItemProperties.CreatedOn.Value.Date < createdBefore.Value.Date)).ToList();
            }

            // Filter by created after
            if (createdAfter.HasValue)
            {
                // Strictly later dates only. createdAfter 2024-03-10 keeps blobs from the 11th
                // onward, so both bounds exclude the given day itself.
                blobRecordList = blobRecordList.Where(item => (item.BlobItemProperties.CreatedOn.HasValue) && (item.BlobItemProperties.CreatedOn.Value.Date > createdAfter.Value.Date)).ToList();
            }

            // Filter by lease state
            if (leaseState.HasValue)
            {
                // Comparing a nullable lease state on the blob with the given value excludes blobs
                // whose lease state is unknown.
                blobRecordList = blobRecordList.Where(item => item.BlobItemProperties.LeaseState == leaseState).ToList();
            }

            // Filter by lease status
            if (leaseStatus.HasValue)
            {
                blobRecordList = blobRecordList.Where(item => item.BlobItemProperties.LeaseStatus == leaseStatus).ToList();
            }

            // Filter by metadata
            if (metaData != null)
            {
                // Each key narrows the list further, so every key/value pair must match (AND). A
                // key of "*" matches on value in any key, a key starting or ending with '*'
                // matches by substring of the key, and any other key must match exactly. Keys and
                // values are trimmed before matching.
                var keyList = metaData.Keys.ToList();
                foreach (string key in keyList)
                {
                    // The value for "*" is passed untrimmed, unlike the other branches.
                    if (key == "*") blobRecordList = FilterByValue(metaData[key], blobRecordList);
                    else if (key.Trim().StartsWith("*") || key.Trim().EndsWith("*"))
                    {
                        string searchKey = key.Trim().Trim('*');
                        blobRecordList = FilterByPartialKeyAndValue(searchKey, metaData[key].Trim(), blobRecordList);
                    }
                    else blobRecordList = FilterByKeyAndValue(key.Trim(), metaData[key].Trim(), blobRecordList);
                }

            }


            LogEntry(methodName, "EXITED");
            return blobRecordList;
        }

        /// <summary>
        /// Matches records whose metadata holds the value under any key. "*" keeps all records,
        /// "*x" / "x*" / "*x*" match by case-sensitive substring, and anything else must match
        /// exactly.
        /// </summary>
        public List<BlobRecord> FilterByValue(string searchValue, List<BlobRecord> blobRecordList)
        {
            string methodName = nameof(FilterByValue);
            LogEntry(methodName, "ENTERED");

            // Search the whole
            if (searchValue == "*")
            {
                LogEntry(methodName, "EXITED");
                return blobRecordList;
            }

            // Is this a partial match?
            if (searchValue.StartsWith("*") || searchValue.EndsWith("*"))
            {
                // Trim('*') only strips asterisks at the ends. "a*b*" becomes "a*b", where the
                // inner '*' is searched for literally.
                string partialValue = searchValue.Trim('*');
                LogEntry(methodName, "EXITED");
                return blobRecordList.Where(item => item.MetaData.Values.Any(value => value.IndexOf(partialValue) > -1)).ToList();
            }

            LogEntry(methodName, "EXITED");
            return blobRecordList.Where(item => item.MetaData.Values.Any(value => value == searchValue)).ToList();
        }

        /// <summary>
        /// Keeps records where at least one key containing partialKey (case-sensitive substring)
        /// has a matching value. Value rules are the same as in FilterByValue: "*" means any value,
        /// asterisks at the ends mean substring, and anything else means an exact match.
        /// </summary>
        public List<BlobRecord> FilterByPartialKeyAndValue(string partialKey, string searchValue, List<BlobRecord> blobRecordList)
        {
            string methodName = nameof(FilterByPartialKeyAndValue);
            LogEntry(methodName, "ENTERED");
            List<BlobRecord> resultList = new List<BlobRecord>();

            if (searchValue == "*")
            {
                foreach (BlobRecord record in blobRecordList)
                {
                    // With "*" as the value, the mere presence of a matching key is enough to keep
                    // the record.
                    List<string> keyList = record.MetaData.Keys.Where(item => item.IndexOf(partialKey) > -1).ToList();
                    if (record.MetaData.Where(item => keyList.Contains(item.Key)).ToDictionary(item => item.Key, item => item.Value).Count > 0)
                    { resultList.Add(record); }
                }
                LogEntry(methodName, "EXITED");
                return resultList;
            }

            
            if(searchValue.StartsWith("*") || searchValue.EndsWith("*"))
            {
                string partialValue = searchValue.Trim('*');
                foreach (BlobRecord record in blobRecordList)
                {
                    List<string> keyList = record.MetaData.Keys.Where(item => item.IndexOf(partialKey) > -1).ToList();
                    if (record.MetaData.Where(item => keyList.Contains(item.Key)).ToDictionary(item => item.Key, item => item.Value).Where(item => item.Value.IndexOf(partialValue) > -1).Any())
                    { resultList.Add(record); }
                }
                LogEntry(methodName, "EXITED");
                return resultList;
            }
            
            foreach(BlobRecord record in blobRecordList)
            {
                List<string> keyList = record.MetaData.Keys.Where(item => item.IndexOf(partialKey) > -1).ToList();
                if (record.MetaData.Where(item => keyList.Contains(item.Key)).ToDictionary(item => item.Key, item => item.Value).Where(item => item.Value == searchValue).Any())
                { resultList.Add(record); }
            }
            LogEntry(methodName, "EXITED");
            return resultList;
        }

        /// <summary>
        /// The key must match exactly and case-sensitively. "*" only requires that the key exists.
        /// Asterisks at the ends of the value mean substring matching, and anything else means an
        /// exact match.
        /// </summary>
        public List<BlobRecord> FilterByKeyAndValue(string searchKey, string searchValue, List<BlobRecord> blobRecordList)
        {
            List<BlobRecord> resultList = new List<BlobRecord>();
            string methodName = nameof(FilterByKeyAndValue);
            LogEntry(methodName, "ENTERED");
            if (searchValue == "*")
            {
                foreach (BlobRecord record in blobRecordList)
                {
                    if (record.MetaData.Any(item => item.Key == searchKey)) { resultList.Add(record); }
                }
                LogEntry(methodName, "EXITED");
                return resultList;

            }

            if (searchValue.StartsWith("*") || searchValue.EndsWith("*"))
            {
                string partialValue = searchValue.Trim('*');
                foreach (BlobRecord record in blobRecordList)
                {
                    if (record.MetaData.Any(item => item.Key == searchKey && item.Value.IndexOf(partialValue) > -1)) { resultList.Add(record); }
                }
                LogEntry(methodName, "EXITED");
                return resultList;
            }
            
            foreach (BlobRecord record in blobRecordList)
            {
                if (record.MetaData.Any(item => item.Key == searchKey && item.Value == searchValue)) { resultList.Add(record); }
            }    
            LogEntry(methodName, "EXITED");
            return resultList;
        }

        /// <summary>
        /// Method for listing the containers in an Azure blobItem account
        /// </summary>
        /// <returns>A list of the containers</returns>
        public List<string> ListContainer()
        {
            string methodName = nameof(ListContainer);
            LogEntry(methodName, "ENTERED");

            List<string> containers = GetBlobServiceClient().GetBlobContainers().Select(item => item.Name).ToList();

            LogEntry(methodName, "EXITED");
            return containers;
        }



        private List<BlobRecord> ListBlobsInternal(string containerName)
        {
            string methodName = nameof(ListBlobsInternal);
            LogEntry(methodName, "ENTERED");

            if (string.IsNullOrWhiteSpace(containerName))
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'containerName' must be a valid blobItem container name in function '{className}.{methodName}'.", nameof(containerName));
            }
            List<BlobRecord> result = new List<BlobRecord>();

            // BlobTraits.All fills in the metadata needed by the filters, and BlobStates.None
            // leaves out snapshots, versions and deleted blobs, so each current blob yields one
            // record.
            foreach (var blobItem in GetBlobContainerClient(containerName).GetBlobs(BlobTraits.All, BlobStates.None))
            {
                result.Add(new BlobRecord(blobItem.Name, blobItem.Metadata, blobItem.Properties));
            }

            LogEntry(methodName, "EXITED");
            return result;
        }

        /// <summary>
        /// Method for converting a byte array to a MemoryStream
        /// </summary>
        /// <param name="byteArray">The byte array to convert.</param>
        /// <returns>A memory stream filled with the byte stream</returns>
        /// <exception cref="ArgumentException"></exception>
        private MemoryStream ByteArrayToStream(byte[] byteArray)
        {
            string methodName = nameof(ByteArrayToStream);
            LogEntry(methodName, "ENTERED");

            // A null array throws. An empty array gives an empty stream, though the upload methods
            // reject empty data earlier.
            if (byteArray == null)
            {
                LogEntry(methodName, "EXITED");
                throw new ArgumentException($"Argument 'byteArray' must be a valid byte array in function '{className}.{methodName}'.", nameof(byteArray));
            }
            var stream = new MemoryStream();
            // The bytes are copied one at a time into a growable stream. The position is reset
            // afterwards, because the upload reads from the current position.
            foreach (byte item in byteArray)
            {
                stream.WriteByte(item);
            }
            stream.Position = 0;

            LogEntry(methodName, "EXITED");
            return stream;
        }

        /// <summary>
        /// Combines a the message, stacktrace and iterates the inner exceptions (if any) to compose a combined string.
        /// </summary>
        /// <param name="exception">Mandatory: The exception instance.</param>
        /// <param name="nameOfThrownExeption">Optional: The name of the exception on the thrown exception, mainly used to differentiate between "ex" or "exception""</param>
        /// <returns>The combined exception text, or an empty string if no exception is given.</returns>
        private static string GetExceptionDetailText(Exception exception, string nameOfThrownExeption)
        {
            if (exception != null)
            {
                StringBuilder sb;

                string exceptionText = $"Message: {(exception.Message)};{Environment.NewLine}Stackstrace: {(exception.StackTrace)}";
                // The label is put in front, so a call with "ex" produces "ex - Message: ...".
                if (!string.IsNullOrEmpty(nameOfThrownExeption)) exceptionText = $"{nameOfThrownExeption} - {exceptionText}";

                if ((exception.Data != null) && ((exception.Data.Count > 0)))
                {
                    sb = new StringBuilder();
                    foreach (System.Collections.DictionaryEntry de in exception.Data)
                    {
                        sb.AppendFormat("Exception.Data: {0} | {1}\n", de.Key, de.Value);
                    }
                    exceptionText += Environment.NewLine;
                    exceptionText += sb.ToString();
                }

                if (exception.InnerException != null)
                {
                    string innerExceptionText = string.Empty;

                    if (!string.IsNullOrEmpty(exception.InnerException.Message))
                    {
                        innerExceptionText = exception.InnerException.Message;
                    }

                    if ((exception.InnerException.Data != null) && ((exception.InnerException.Data.Count > 0)))
                    {
                        sb = new StringBuilder();
                        foreach (System.Collections.DictionaryEntry de in exception.InnerException.Data)
                        {
                            sb.AppendFormat("Exception.InnerException.Data: {0} | {1}\n", de.Key, de.Value);
                        }

                        if (!string.IsNullOrEmpty(innerExceptionText))
                        {
                            innerExceptionText += Environment.NewLine;
                        }
                        innerExceptionText += sb.ToString();
                    }

                    // The "InnerException:" label is written even when the inner message and data
                    // are both empty.
                    exceptionText = $"{exceptionText}{Environment.NewLine}InnerException: {innerExceptionText}";
                }
                return exceptionText;
            }
            else
            {
                return String.Empty;
            }
        }

        #endregion

    }
}
