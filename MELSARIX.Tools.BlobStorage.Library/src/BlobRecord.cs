/*
 * Groups a blob's name, metadata and Azure item properties into a value type whose fields are set
 * only through its constructor.
 */
using System.Collections.Generic;
using Azure.Storage.Blobs.Models;

namespace MELSARIX.Tools.BlobStorage.Library
{
    public struct BlobRecord
    {
        public string Name { get; private set; }

        public IDictionary<string, string> MetaData { get; private set; }

        public BlobItemProperties BlobItemProperties { get; private set; }

        public BlobRecord(string name, IDictionary<string, string> metaData, BlobItemProperties blobItemProperties)
        {
            this.Name = name;
            // Keeps the caller's dictionary reference, so later changes to it show through.
            this.MetaData = metaData;
            this.BlobItemProperties = blobItemProperties;
        }
    }
}
