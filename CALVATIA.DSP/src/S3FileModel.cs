/*
 * Stores, fetches and removes files in an S3 bucket under keys that GetKey derives from study,
 * series and instance identifiers, optionally prefixed by a pacs folder and a keyimage folder.
 * Upload never talks to S3 itself: it copies the file into the local cache folder and into an
 * upload folder as a .s3 file, then hands that file to the S3Uploader queue. Download serves the
 * cached copy when present and otherwise fetches from S3 into the cache. Uploads of the same key
 * are serialised through a static lock table shared by all instances.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System;

using CALVATIA.ServiceModel;
using CALVATIA.ServiceModel.S3;

namespace CALVATIA.DSP {
    public class S3FileModel {
        /// <summary>
        /// Holds one lock object per storage key. It is static so that separate S3FileModel
        /// instances uploading the same key block each other.
        /// </summary>
        private static ConcurrentDictionary<string, object> S3Locks = new ConcurrentDictionary<string, object>();

        public S3FileModel() {
        }

        public string GetKey(string study, string series, string instance, string pacs, bool isKeyImage, int imageNo, int frameNo) {
            // An empty or null identifier raises NullReferenceException carrying the parameter
            // name.
            if (string.IsNullOrEmpty(study)) throw new NullReferenceException(nameof(study));
            if (string.IsNullOrEmpty(series)) throw new NullReferenceException(nameof(series));
            if (string.IsNullOrEmpty(instance)) throw new NullReferenceException(nameof(instance));

            var check = study + "_" + series + "_" + instance;
            if (isKeyImage) {
                // Key images also mix imageNo and frameNo into the hash input; for example, study
                // 1, series 2, instance 3, image 4 and frame 0 give 1_2_4_3_0.
                check = study + "_" + series + "_" + imageNo.ToString() + "_" + instance + "_" + frameNo.ToString();
            }

            using (SHA512 managed = SHA512.Create()) {
                // The 64-byte SHA-512 digest becomes uppercase hex pairs joined by hyphens, a
                // 191-character string.
                string key = BitConverter.ToString(managed.ComputeHash(Encoding.UTF8.GetBytes(check)));

                // For other files the frame is not hashed but appended when positive. So frame 0
                // shares a key with no frame at all, while frame 2 gives <hash>-2.
                if (!isKeyImage && frameNo > 0) {
                    key = key + "-" + frameNo.ToString();
                }

                if (!string.IsNullOrEmpty(pacs)) {
                    key = pacs + "/" + key;
                }

                // The keyimage prefix is added after the pacs prefix, so it ends up outermost, as
                // in keyimage/A/<hash>.
                if (isKeyImage) {
                    key = "keyimage/" + key;
                }
                return key;
            }
        }

        public bool Upload(string study, string series, string instance, string pacs, string file, bool isKeyImage, int imageNo, int frameNo, int retry) {
            string key = GetKey(study, series, instance, pacs, isKeyImage, imageNo, frameNo);

            if (!File.Exists(file)) {
                throw new FileNotFoundException(file);
            }

            // Slashes become underscores, so the whole key maps to one flat file name in the cache
            // folder.
            var cache = Path.Combine(S3Uploader.Instance.CacheFolder, key.Replace('/', '_'));

            // Uploads are staged in CacheFolder/Upload unless UploadFolder is set.
            var upload = Path.Combine(S3Uploader.Instance.CacheFolder, "Upload");
            if (!string.IsNullOrEmpty(S3Uploader.Instance.UploadFolder)) {
                upload = S3Uploader.Instance.UploadFolder;
            }
            upload.CreateDirectoryIfNotExists();

            // While a .s3 file for this key exists, a new upload of the key waits below instead of
            // overwriting it.
            var meta = Path.Combine(upload, key.Replace('/', '_') + ".s3");

            // The pending-upload path decrements retry on each wait and gives up once retry
            // drops below 1 while the ".s3" file is still present.
            if (File.Exists(meta)) {
                if (retry < 1) {
                    return false;
                }

                Thread.Sleep(1000);
                return Upload(study, series, instance, pacs, file, isKeyImage, imageNo, frameNo, retry - 1);
            }

            bool isError = false;
            // The per-key lock keeps two threads from copying into the same cache and .s3 paths at
            // once.
            lock (GetS3Lock(key)) {
                try {
                    File.Copy(file, cache, true);

                    FileAttributes attr = File.GetAttributes(cache);

                    // Clearing ReadOnly on the cached copy lets a later File.Copy with overwrite
                    // replace it instead of being refused.
                    if (attr.HasFlag(FileAttributes.ReadOnly)) {
                        attr = attr & ~FileAttributes.ReadOnly;
                        File.SetAttributes(cache, attr);
                    }

                    // The .s3 file is copied from the cached copy, and that .s3 path is what gets
                    // queued.
                    File.Copy(cache, meta, true);

                    // The queue result is returned as is; only an exception leads to a retry.
                    return S3Uploader.Instance.Enqueue(meta);
                }
                catch (Exception ex) {
                    Console.WriteLine(ex.ToString());
                    isError = true;
                }
            }

            // After an exception, each retry waits 500 ms and uses the same retry budget as the
            // pending-file wait, so retry = 2 allows at most two further attempts.
            if (isError) {
                if (retry < 1) {
                    return false;
                }

                Thread.Sleep(500);
                return Upload(study, series, instance, pacs, file, isKeyImage, imageNo, frameNo, retry - 1);
            }

            return false;
        }

        private object GetS3Lock(string sopInstanceUID) {
            // GetOrAdd returns the lock that is already registered for the key, so every caller
            // with that key shares one object.
            return S3Locks.GetOrAdd(sopInstanceUID, new object());
        }

        private string GetRandomPath(string folder) {
            // A new random name is drawn until one does not already exist in the folder.
            var path = Path.Combine(folder, Path.GetRandomFileName());
            if (File.Exists(path)) {
                return GetRandomPath(folder);
            }
            return path;
        }

        public async Task<string> Download(string study, string series, string instance, string pacs, bool isKeyImage, int imageNo, int frameNo) {
            string key = GetKey(study, series, instance, pacs, isKeyImage, imageNo, frameNo);

            var cache = Path.Combine(S3Uploader.Instance.CacheFolder, key.Replace('/', '_'));
            // A cached copy is returned without contacting S3.
            if (File.Exists(cache)) {
                return cache;
            }

            // Downloading into a random file keeps concurrent downloads of the same key from
            // writing to the same path.
            var random = GetRandomPath(S3Uploader.Instance.CacheFolder);

            using (var model = S3Manager.Instance.GetS3Model(S3Uploader.Instance.BucketName)) {
                var result = await model.Download(key, random);
                if (result == System.Net.HttpStatusCode.OK) {

                    // Move errors are ignored, for example when another download created the cache
                    // file first; the existence check below decides the outcome.
                    if (!File.Exists(cache)) {
                        try {
                            File.Move(random, cache);
                        }
                        catch (Exception) { }
                    }

                    // Once the cache file exists, any leftover random file is removed and the
                    // cache path is returned; an empty string means failure.
                    if (File.Exists(cache)) {
                        try {
                            if (File.Exists(random)) {
                                File.Delete(random);
                            }
                        }
                        catch (Exception) { }


                        return cache;
                    }
                    return "";
                }
                return "";
            }
        }

        public async Task<bool> Delete(string study, string series, string instance, string pacs, bool isKeyImage, int imageNo, int frameNo) {
            string key = GetKey(study, series, instance, pacs, isKeyImage, imageNo, frameNo);

            using (var model = S3Manager.Instance.GetS3Model(S3Uploader.Instance.BucketName)) {
                var result = await model.Delete(key);
                // Both 200 OK and 204 No Content count as a successful delete.
                return (result == System.Net.HttpStatusCode.OK || result == System.Net.HttpStatusCode.NoContent);
            }
        }
    }
}
