/*
 * Derives a storage key for a study, series and instance by hashing them with SHA-512, then uses
 * that key to stage files for upload, fetch them into a local cache, or delete the stored object.
 * Upload copies the source into BlobUploader.Instance.CacheFolder under the key with '/' turned
 * into '_'. It copies that again into the Upload subfolder with a ".blob" suffix and queues the
 * second copy on BlobUploader, which later rebuilds the key from the file name. Download looks for
 * the same cache file before fetching from the bucket.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CALVATIA.DSP
{
	public class BlobFileModel
	{
		public BlobFileModel()
		{

		}
		/// <summary>
		/// Null or empty study, series or instance throws NullReferenceException, while pacs may be
		/// empty. Example: study "1", series "2", instance "3", pacs "P", frame 2, not a key image:
		/// "1_2_3" is hashed to hyphenated hex "AB-CD-…", giving "P/AB-CD-…-2". As a key image with
		/// image 5, "1_2_5_3_2" is hashed instead, giving "keyimage/P/AB-…".
		/// </summary>
		public string GetKey(string study, string series, string instance, string pacs, bool isKeyImage, int imageNo, int frameNo)
		{
			if (string.IsNullOrEmpty(study))
			{
				throw new NullReferenceException(nameof(study));
			}
			if (string.IsNullOrEmpty(series))
			{
				throw new NullReferenceException(nameof(series));
			}
			if (string.IsNullOrEmpty(instance))
			{
				throw new NullReferenceException(nameof(instance));
			}

			var r = $"{study}_{series}_{instance}";
			if (isKeyImage)
			{
				r = $"{study}_{series}_{imageNo}_{instance}_{frameNo}";
			}
			using (var sha512 = SHA512.Create())
			{
				var h = BitConverter.ToString(sha512.ComputeHash(Encoding.UTF8.GetBytes(r)));
				// Key images already carry frameNo inside the hashed string, so only other images
				// get it as a suffix, and frame 0 adds nothing.
				if (!isKeyImage && frameNo > 0)
				{
					h = $"{h}-{frameNo}";
				}
				if (!string.IsNullOrEmpty(pacs))
				{
					h = $"{pacs}/{h}";
				}
				if (isKeyImage)
				{
					h = $"keyimage/{h}";
				}
				return h;
			}
		}
		public bool Upload(string study, string series, string instance, string pacs, string file, bool isKeyImage, int imageNo, int frameNo)
		{
			var key = GetKey(study, series, instance, pacs, isKeyImage, imageNo, frameNo);
			if (!File.Exists(file))
			{
				throw new FileNotFoundException(file);
			}
			var cacheFile = Path.Combine(BlobUploader.Instance.CacheFolder, key.Replace('/', '_'));
			if (!File.Exists(cacheFile))
			{
				File.Copy(file, cacheFile);
			}
			// File.Copy keeps the source's attributes, so a read-only source would leave a
			// read-only cache copy.
			var fileAttributes = File.GetAttributes(cacheFile);
			if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
			{
				fileAttributes = fileAttributes & ~FileAttributes.ReadOnly;
				File.SetAttributes(cacheFile, fileAttributes);
			}
			var cacheUploadFolder = Path.Combine(BlobUploader.Instance.CacheFolder, "Upload");
			cacheUploadFolder.CreateDirectoryIfNotExists();
			var uploadFile = Path.Combine(cacheUploadFolder, $"{key.Replace('/', '_')}.blob");
			// Existing copies are kept because File.Copy without overwrite throws when the target
			// exists.
			if (!File.Exists(uploadFile))
			{
				File.Copy(cacheFile, uploadFile);
			}
			return BlobUploader.Instance.Enqueue(uploadFile);
		}
		private string GetRandomPath(string folder)
		{
			var path = Path.Combine(folder, Path.GetRandomFileName());
			if (File.Exists(path))
			{
				return GetRandomPath(folder);
			}
			return path;
		}
		public async Task<string> Download(string study, string series, string instance, string pacs, bool isKeyImage, int imageNo, int frameNo)
		{
			var key = GetKey(study, series, instance, pacs, isKeyImage, imageNo, frameNo);
			var cache = Path.Combine(BlobUploader.Instance.CacheFolder, key.Replace('/', '_'));
			if (File.Exists(cache))
			{
				return cache;
			}
			// The download goes to a fresh random name and is then moved to the cache name. If
			// another caller filled the cache first, the failed move is ignored and the temporary
			// file is deleted. An empty string means no cached file could be produced.
			var random = GetRandomPath(BlobUploader.Instance.CacheFolder);
			//Download from blob
			var result = await CALVATIA.ServiceModel.Blob.BlobManager.Instance.GetBlobModel(BlobUploader.Instance.BucketName).Download(key, random);
			if (result)
			{
				//Move to cache
				if (!File.Exists(cache))
				{
					try
					{
						File.Move(random, cache);
					}
					catch (Exception)
					{
						//Ignore
					}
				}
				if (File.Exists(cache))
				{
					try
					{
						if (File.Exists(random))
						{
							File.Delete(random);
						}
					}
					catch (Exception)
					{
					}
					return cache;
				}
			}
			return "";
		}
		public async Task<bool> Delete(string study, string series, string instance, string pacs, bool isKeyImage, int imageNo, int frameNo)
		{
			var key = GetKey(study, series, instance, pacs, isKeyImage, imageNo, frameNo);
			return await CALVATIA.ServiceModel.Blob.BlobManager.Instance.GetBlobModel(BlobUploader.Instance.BucketName).Delete(key);
		}
	}
}
