/*
 * Wraps Azure Blob Storage operations on a single container. The shared BlobManager instance holds
 * a storage connection string in AccessKey, which must be set before GetBlobModel is called. Each
 * GetBlobModel call parses that string into a new client and hands it to a BlobModel together with
 * a container name. BlobModel resolves that container by BucketName on every operation, so
 * changing BucketName redirects later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;

namespace CALVATIA.ServiceModel.Blob
{
    public class BlobManager
    {
        public static readonly BlobManager Instance = new BlobManager();

        public string AccessKey { get; set; }

        public CloudBlobClient GetBlobClient()
        {
            // Parses the connection string on every call, so a changed AccessKey applies to the
            // next client built.
            return CloudStorageAccount.Parse(AccessKey).CreateCloudBlobClient();
        }

        public BlobModel GetBlobModel(string bucketName)
        {
            return new BlobModel(GetBlobClient(), bucketName);
        }
    }

    public class BlobModel
    {
        public BlobModel(CloudBlobClient client, string bucketName)
        {
            Client = client;
            BucketName = bucketName;
        }

        private CloudBlobClient Client { get; set; }

        public string BucketName { get; set; }

        public virtual async Task<bool> Upload(string key, string file)
        {
            var container = Client.GetContainerReference(BucketName);
            var blob = container.GetBlockBlobReference(key);

            await blob.UploadFromFileAsync(file);

            // Makes a second request after the upload and returns true only if the blob is then
            // found.
            return await blob.ExistsAsync();
        }

        public virtual async Task<bool> Download(string key, string file)
        {
            // FileMode.Create overwrites any existing local file at that path.
            await Client.GetContainerReference(BucketName).GetBlockBlobReference(key).DownloadToFileAsync(file, System.IO.FileMode.Create);

            // Checks only that the local file exists, not its size or content.
            return System.IO.File.Exists(file);
        }

        public async Task<bool> Delete(string key)
        {
            var container = Client.GetContainerReference(BucketName);
            var blob = container.GetBlockBlobReference(key);
            await blob.DeleteAsync();

            return !(await blob.ExistsAsync());
        }

        public async Task<bool> BucketExists()
        {
            return await Client.GetContainerReference(BucketName).ExistsAsync();
        }

        public string[] Find()
        {
            var container = Client.GetContainerReference(BucketName);
            var result = new List<string>();

            var type = typeof(CloudBlockBlob);
            // Passing true gives a flat listing, so blobs in every virtual directory are returned
            // in one synchronous pass.
            foreach (var item in container.ListBlobs(null, true, BlobListingDetails.None, null, null))
            {
                // The exact type comparison keeps block blobs and drops page and append blobs.
                if (item.GetType() == type)
                {
                    result.Add(((CloudBlockBlob)item).Name);
                }
            }

            return result.ToArray();
        }

        public async Task BucketCreate()
        {
            // Throws if the container already exists, so call BucketExists first when that can
            // happen.
            await Client.GetContainerReference(BucketName).CreateAsync();
        }

        public async Task<bool> Exists(string key)
        {
            return await Client.GetContainerReference(BucketName).GetBlockBlobReference(key).ExistsAsync();
        }
    }
}
