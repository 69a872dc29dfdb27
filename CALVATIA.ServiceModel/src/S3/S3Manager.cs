using System;
using System.Net;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace CALVATIA.ServiceModel.S3
{
    /// <summary>
    /// Hands out S3 clients and per-bucket models. Credentials, region and endpoint come from the
    /// AWS SDK's own sources (environment variables, shared profile).
    /// </summary>
    public class S3Manager
    {
        public static readonly S3Manager Instance = new S3Manager();

        public IAmazonS3 GetS3Client()
        {
            return new AmazonS3Client();
        }

        public S3Model GetS3Model(string bucketName)
        {
            return new S3Model(GetS3Client(), bucketName);
        }
    }

    /// <summary>
    /// Object operations on one bucket. Each returns the HTTP status of the S3 answer, also when
    /// S3 answers with an error (e.g. NotFound for a missing key).
    /// </summary>
    public class S3Model : IDisposable
    {
        public S3Model(IAmazonS3 client, string bucketName)
        {
            Client = client;
            BucketName = bucketName;
        }

        private IAmazonS3 Client { get; set; }

        public string BucketName { get; set; }

        public async Task<HttpStatusCode> Upload(string key, string file)
        {
            try
            {
                var response = await Client.PutObjectAsync(new PutObjectRequest { BucketName = BucketName, Key = key, FilePath = file });
                return response.HttpStatusCode;
            }
            catch (AmazonServiceException e)
            {
                return e.StatusCode;
            }
        }

        public async Task<HttpStatusCode> Download(string key, string file)
        {
            try
            {
                using (var response = await Client.GetObjectAsync(BucketName, key))
                {
                    await response.WriteResponseStreamToFileAsync(file, false, default(System.Threading.CancellationToken));
                    return response.HttpStatusCode;
                }
            }
            catch (AmazonServiceException e)
            {
                return e.StatusCode;
            }
        }

        public async Task<HttpStatusCode> Delete(string key)
        {
            try
            {
                var response = await Client.DeleteObjectAsync(BucketName, key);
                return response.HttpStatusCode;
            }
            catch (AmazonServiceException e)
            {
                return e.StatusCode;
            }
        }

        public void Dispose()
        {
            Client?.Dispose();
            Client = null;
        }
    }
}
