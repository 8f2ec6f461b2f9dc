using System;

namespace MELSARIX.ExamApp.Mobile.Core.Environment
{
    /// <summary>
    /// Addresses of the exam web API and the blob storage for the recordings.
    /// </summary>
    public class DataAccessConfiguration
    {
        public Uri WebApiUri { get; set; }

        public string BlobStorageConnectionString { get; set; }

        public string BlobStorageContainerName { get; set; }
    }
}
