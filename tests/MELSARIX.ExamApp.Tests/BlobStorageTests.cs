/*
 * Exercises the blob storage helper against a local blob emulator. A class fixture creates two
 * containers with random names before the class's first test and deletes them after its last. The
 * tests share the fixture's helper. Most tests write to the main container. The listing test uses
 * the second one, so blobs from other tests never enter its name lists. The tests cover uploads by
 * name, GUID and blob file; merging metadata; pattern filters; how errors reach the caller;
 * container lookup; and refused arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Sas;
using MELSARIX.Tools.BlobStorage.Library;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    /// <summary>Two fresh containers in Azurite (started by .ci/run) for one run of the test class.</summary>
    public sealed class AzuriteContainers : IDisposable
    {
        public const string ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";
        public BlobStorageHelper Helper { get; } = new BlobStorageHelper(ConnectionString);
        /// <summary>
        /// A one-letter prefix plus a GUID in "N" form (32 lowercase hex digits, no hyphens) gives
        /// a lowercase name that is new on each run, so runs do not meet each other's containers.
        /// </summary>
        public string Main { get; } = "t" + Guid.NewGuid().ToString("N");
        public string Listed { get; } = "l" + Guid.NewGuid().ToString("N");

        public AzuriteContainers()
        {
            Helper.GetBlobServiceClient().CreateBlobContainer(Main);
            Helper.GetBlobServiceClient().CreateBlobContainer(Listed);
        }

        /// <summary>
        /// Deleting a container removes every blob in it, so the tests themselves never clean up
        /// what they upload.
        /// </summary>
        public void Dispose()
        {
            Helper.GetBlobServiceClient().DeleteBlobContainer(Main);
            Helper.GetBlobServiceClient().DeleteBlobContainer(Listed);
        }
    }

    public class BlobStorageTests : IClassFixture<AzuriteContainers>
    {
        private readonly BlobStorageHelper helper;
        private readonly string container;
        private readonly string listed;
        /// <summary>
        /// Every upload sends these same bytes, so each read-back is compared against this one
        /// array.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("exam recording");

        public BlobStorageTests(AzuriteContainers containers)
        {
            helper = containers.Helper;
            container = containers.Main;
            listed = containers.Listed;
        }

        [Fact]
        public async Task UploadsByNameGuidAndBlobFile_ThenReadsChecksAndDeletes()
        {
            var id = Guid.NewGuid();
            // The name is passed with spaces around it and read back as "byname.txt", so the
            // helper trims names. The caller's "mimetype" entry is replaced by the content type,
            // as the next assertions show.
            Assert.True(await helper.AddBlobAsync(container, " byname.txt ", Data, "text/plain", new Dictionary<string, string> { ["mimetype"] = "x/y", ["exam"] = "E1" }));
            Assert.True(await helper.AddBlobAsync(container, id, Data, "audio/mp4"));
            // The blob is stored as "file.zip", while "exam.zip" ends up in the metadata under
            // "filename", beside "mimetype".
            var blobFile = helper.CreateBlobFile("file.zip", Data, "application/zip", "exam.zip", new Dictionary<string, string> { ["exam"] = "E2" });
            Assert.True(await helper.AddBlobAsync(container, blobFile));

            Assert.Equal(Data, await helper.ReadBlobAsync(container, "byname.txt"));
            Assert.Equal(Data, await helper.ReadBlobAsync(container, id));
            Assert.Equal(Data, await helper.ReadBlobAsync(container, "file.zip"));
            Assert.Equal(new Dictionary<string, string> { ["exam"] = "E1", ["mimetype"] = "text/plain" }, helper.GetMetaData(container, "byname.txt"));
            Assert.Equal(new Dictionary<string, string> { ["exam"] = "E2", ["filename"] = "exam.zip", ["mimetype"] = "application/zip" }, helper.GetMetaData(container, "file.zip"));
            Assert.Equal("audio/mp4", helper.GetMimeType(container, id));
            // A missing blob yields null metadata rather than an exception.
            Assert.Null(helper.GetMetaData(container, "missing"));

            Assert.True(await helper.CheckBlobAsync(container, id));
            Assert.True(await helper.CheckBlobAsync(container, "file.zip"));
            await helper.DeleteBlobAsync(container, id);
            await helper.DeleteBlobAsync(container, "file.zip");
            Assert.False(await helper.CheckBlobAsync(container, id));
            Assert.False(await helper.CheckBlobAsync(container, "file.zip"));
            // Once a blob is deleted, reading it raises ArgumentException for both the name and
            // the GUID overloads. Other storage errors are passed on unchanged, as the 403 test
            // shows.
            await Assert.ThrowsAsync<ArgumentException>(() => helper.ReadBlobAsync(container, "file.zip"));
            await Assert.ThrowsAsync<ArgumentException>(() => helper.ReadBlobAsync(container, id));
        }

        [Fact]
        public async Task AddBlobDetailAsync_ReturnsTheErrorTextWhenTheUploadFails()
        {
            var (ok, errorText) = await helper.AddBlobDetailAsync(container, "detail.txt", Data, "text/plain");
            Assert.True(ok);
            // On success the error text is the empty string, not null.
            Assert.Equal("", errorText);

            // The connection string holds the account name, so no container check runs and the
            // upload itself meets the missing container.
            (ok, errorText) = await helper.AddBlobDetailAsync("devstoreaccount1", "detail.txt", Data, "text/plain");
            // The failed upload comes back as false, with text holding the storage error code,
            // instead of throwing.
            Assert.False(ok);
            Assert.Contains("Error on uploading blob file", errorText);
            Assert.Contains("ContainerNotFound", errorText);
        }

        [Fact]
        public async Task SetMetaData_MergesIntoTheStoredMetadata()
        {
            var id = Guid.NewGuid();
            await helper.AddBlobAsync(container, id, Data, "audio/mp4", new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" });

            // SetMetaData merges into what is stored: "b" goes from 2 to 3, "c" is added, and "a"
            // and "mimetype" stay.
            helper.SetMetaData(container, id, new Dictionary<string, string> { ["b"] = "3", ["c"] = "4" });
            // For a blob that does not exist, SetMetaData neither throws nor creates one, as the
            // last assertion checks.
            helper.SetMetaData(container, "missing", new Dictionary<string, string> { ["c"] = "4" });

            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "3", ["c"] = "4", ["mimetype"] = "audio/mp4" }, helper.GetMetaData(container, id));
            Assert.False(await helper.CheckBlobAsync(container, "missing"));
        }

        [Fact]
        public async Task ListBlobs_FiltersByNameMimeTypeAndMetadata()
        {
            await helper.AddBlobAsync(listed, "exam-001.zip", Data, "application/zip", new Dictionary<string, string> { ["examid"] = "E1", ["kind"] = "oral" });
            await helper.AddBlobAsync(listed, "exam-002.mp4", Data, "audio/mp4", new Dictionary<string, string> { ["examid"] = "E2", ["kind"] = "oral" });
            await helper.AddBlobAsync(listed, "log.txt", Data, "text/plain", new Dictionary<string, string> { ["examiner"] = "E1" });
            // The snapshot gives log.txt a second version, yet every list below names it once, so
            // snapshots are not listed as extra blobs.
            await helper.GetBlobContainerClient(listed).GetBlobClient("log.txt").CreateSnapshotAsync();
            // The names are sorted and joined, so the comparisons do not depend on the order the
            // service lists blobs in.
            string Names(string name = null, List<string> mimeTypes = null, Dictionary<string, string> metaData = null) =>
                string.Join(",", helper.ListBlobs(listed, name: name, mimeTypes: mimeTypes, metaData: metaData).Select(b => b.Name).OrderBy(n => n));

            Assert.Equal("exam-001.zip,exam-002.mp4,log.txt", Names());
            // A name without '*' must match exactly; "exam*" matches a prefix and "*002*" matches
            // text anywhere in the name.
            Assert.Equal("log.txt", Names("log.txt"));
            Assert.Equal("exam-001.zip,exam-002.mp4", Names("exam*"));
            Assert.Equal("exam-002.mp4", Names("*002*"));
            // A blob passes if its content type equals any entry in the list.
            Assert.Equal("exam-002.mp4,log.txt", Names(mimeTypes: new List<string> { "audio/mp4", "text/plain" }));
            // A key of "*" matches any metadata key and a value of "*" any value, so every blob
            // with metadata passes.
            Assert.Equal("exam-001.zip,exam-002.mp4,log.txt", Names(metaData: new Dictionary<string, string> { ["*"] = "*" }));
            // "E1" is both exam-001's examid and log.txt's examiner, so the wildcard key takes in
            // both.
            Assert.Equal("exam-001.zip,log.txt", Names(metaData: new Dictionary<string, string> { ["*"] = "E1" }));
            Assert.Equal("exam-002.mp4", Names(metaData: new Dictionary<string, string> { ["*"] = "*2" }));
            Assert.Equal("exam-001.zip,exam-002.mp4", Names(metaData: new Dictionary<string, string> { ["examid"] = "*" }));
            Assert.Equal("exam-001.zip", Names(metaData: new Dictionary<string, string> { ["examid"] = "E1" }));
            // Every entry must match, so "*id" = "E2" leaves only exam-002, although "E*" and
            // "oral" fit both exams.
            Assert.Equal("exam-002.mp4", Names(metaData: new Dictionary<string, string> { ["examid"] = "E*", ["kind"] = "oral", ["*id"] = "E2" }));
            // "exam*" matches the key "examid" and also "examiner", which brings in log.txt.
            Assert.Equal("exam-001.zip,log.txt", Names(metaData: new Dictionary<string, string> { ["exam*"] = "E1" }));
            Assert.Equal("log.txt", Names(metaData: new Dictionary<string, string> { ["*ner"] = "*" }));
            // "*ki*" matches the key "kind" and "*ra*" its value "oral".
            Assert.Equal("exam-001.zip,exam-002.mp4", Names(metaData: new Dictionary<string, string> { ["*ki*"] = "*ra*" }));
        }

        [Fact]
        public async Task ReadBlobAsync_RethrowsStorageErrorsOtherThanAMissingBlob()
        {
            var id = Guid.NewGuid();
            await helper.AddBlobAsync(container, id, Data, "audio/mp4");
            // A signature that may list the account's containers but not read their blobs.
            Uri listOnly = helper.GetBlobServiceClient().GenerateAccountSasUri(AccountSasPermissions.List, DateTimeOffset.UtcNow.AddHours(1), AccountSasResourceTypes.All);
            // The reader holds only the endpoint and the list-only signature, so it can reach the
            // blob, but any read is refused with 403.
            var reader = new BlobStorageHelper($"BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;SharedAccessSignature={listOnly.Query.TrimStart('?')}");

            // The 403 is thrown as RequestFailedException, not turned into the ArgumentException
            // used for a missing blob. The same holds for the GUID overload and for the GUID's "N"
            // string, the name the GUID overload uploads under.
            Assert.Equal(403, (await Assert.ThrowsAsync<RequestFailedException>(() => reader.ReadBlobAsync(container, id))).Status);
            Assert.Equal(403, (await Assert.ThrowsAsync<RequestFailedException>(() => reader.ReadBlobAsync(container, id.ToString("N")))).Status);
        }

        [Fact]
        public void Containers_AreListedAndAnUnknownOneIsRefused()
        {
            Assert.Contains(container, helper.ListContainer());
            Assert.Equal(container, helper.GetBlobContainerClient(container).Name);
            // GetBlobContainerClient checks that the container exists, and an unknown name raises
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => helper.GetBlobContainerClient("unknown" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public async Task EmptyArgumentsAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new BlobStorageHelper(" "));
            Assert.Throws<ArgumentException>(() => helper.GetBlobContainerClient(""));
            // An empty payload counts as an empty argument.
            Assert.Throws<ArgumentException>(() => helper.CreateBlobFile("name", new byte[0], "text/plain"));
            // A default BlobFile fails with InvalidOperationException rather than
            // ArgumentException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => helper.AddBlobAsync(container, new BlobFile()));
            await Assert.ThrowsAsync<ArgumentException>(() => helper.AddBlobAsync(container, " ", Data, "text/plain"));
            await Assert.ThrowsAsync<ArgumentException>(() => helper.AddBlobDetailAsync(container, "name", Data, ""));
            await Assert.ThrowsAsync<ArgumentException>(() => helper.ReadBlobAsync("", "name"));
            // Guid.Empty is refused like an empty name.
            await Assert.ThrowsAsync<ArgumentException>(() => helper.CheckBlobAsync(container, Guid.Empty));
            Assert.Throws<ArgumentException>(() => helper.ListBlobs(" "));
        }
    }
}
