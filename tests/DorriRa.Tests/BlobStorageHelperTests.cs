/*
 * Integration tests run BlobStorageHelper against the local storage emulator: each test uploads
 * blobs, calls a download method, then checks the downloaded file's text and what FwVersion
 * reports afterwards. Download tests get a fresh container each, while the Sa2 tests share the
 * sa2fws container named in ManifestUrl.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DorriRa.Models;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;

namespace DorriRa.Tests
{
    /// <summary>
    /// Runs against Azurite on 127.0.0.1 (tests/run.sh starts it); the two settings point
    /// BlobStorageHelper at it before its first use.
    /// </summary>
    public class BlobStorageHelperTests
    {
        private const string ManifestUrl = "http://127.0.0.1:10000/devstoreaccount1/sa2fws/sa2FwUpdater.json";
        private readonly CloudBlobClient blobClient;

        static BlobStorageHelperTests()
        {
            Environment.SetEnvironmentVariable("DORRIRA_STORAGE_CONNECTION_STRING", "UseDevelopmentStorage=true");
            Environment.SetEnvironmentVariable("DORRIRA_SA2_FW_UPDATE_JSON", ManifestUrl);
        }

        public BlobStorageHelperTests()
        {
            blobClient = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient();
        }

        /// <summary>
        /// Creates the container on first use with anonymous read access to its blobs, then writes
        /// the text as a block blob; uploading the same name again replaces it, which the manifest
        /// test relies on.
        /// </summary>
        private async Task Upload(string containerName, string blobName, string text)
        {
            CloudBlobContainer container = blobClient.GetContainerReference(containerName);
            await container.CreateIfNotExistsAsync(BlobContainerPublicAccessType.Blob, null, null);
            await container.GetBlockBlobReference(blobName).UploadTextAsync(text);
        }

        /// <summary>
        /// Gives a container name unique to each call, so Download tests never see each other's
        /// blobs; the N format is 32 lowercase hex digits without hyphens, so the name is 36
        /// characters.
        /// </summary>
        private static string NewCode()
        {
            return "code" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public async Task Download_ContainerWithOneBlob_GivesItsBytesAndVersion()
        {
            string code = NewCode();
            await Upload(code, "fw_1.2.hex", ":00000001FF");

            string file = await BlobStorageHelper.Download(code);

            Assert.Equal(":00000001FF", File.ReadAllText(file));
            Assert.Equal("1.2", BlobStorageHelper.FwVersion());
        }

        [Fact]
        public async Task Download_ContainerWithTwoBlobs_GivesNull()
        {
            string code = NewCode();
            await Upload(code, "fw_1.2.hex", "a");
            await Upload(code, "fw_1.3.hex", "b");

            // With two blobs in the container no single image is chosen: Download gives null and
            // FwVersion is left empty.
            Assert.Null(await BlobStorageHelper.Download(code));
            Assert.Equal("", BlobStorageHelper.FwVersion());
        }

        [Fact]
        public async Task DownloadSa2_WithCode_TakesTheBlobWhoseNameHoldsIt()
        {
            // The code is unique, so only this blob's name in the shared container holds it; the
            // 5.6 between the last underscore and .hex is what FwVersion reports.
            string code = NewCode();
            await Upload("sa2fws", "sa2_" + code + "_5.6.hex", "sa2 image");

            string file = await BlobStorageHelper.DownloadSa2(code);

            Assert.Equal("sa2 image", File.ReadAllText(file));
            Assert.Equal("5.6", BlobStorageHelper.FwVersion());
        }

        [Fact]
        public async Task DownloadSa2_WithoutCode_TakesTheManifestsFirstEntry()
        {
            await Upload("sa2fws", "sa2_latest_7.8.hex", "latest image");
            await Upload("sa2fws", "sa2_older_7.7.hex", "older image");
            await Upload("sa2fws", "sa2FwUpdater.json",
                "[{\"fwName\":\"fws/sa2_latest_7.8.hex\",\"fwVersion\":\"7.8\"},{\"fwName\":\"fws/sa2_older_7.7.hex\",\"fwVersion\":\"7.7\"}]");

            string file = await BlobStorageHelper.DownloadSa2();

            Assert.Equal("latest image", File.ReadAllText(file));
            Assert.Equal("7.8", BlobStorageHelper.FwVersion());

            // Replacing the manifest with an empty array leaves no first entry, so DownloadSa2
            // gives null.
            await Upload("sa2fws", "sa2FwUpdater.json", "[]");

            Assert.Null(await BlobStorageHelper.DownloadSa2());
        }
    }
}
