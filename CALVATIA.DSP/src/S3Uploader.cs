/*
 * Moves ".s3" spool files from an upload folder to one S3 bucket on each timer tick. Enqueue skips
 * paths already queued, and LoadS3Files rescans the folder after every pass, so files added by
 * other code or put back after a failed upload are picked up again. While in flight, each file is
 * renamed with the machine name appended, then uploaded under a key rebuilt from its file name. An
 * OK response deletes it; any other outcome moves it back or aside. Ready creates the folder and
 * makes sure the bucket exists, using a bucket list cached in a static dictionary.
 */
using Amazon.S3.Model;
using CALVATIA.ServiceModel.S3;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CALVATIA.DSP
{
	public class S3Uploader : CALVATIA.ServiceModel.ActionTimer
	{
		public static readonly S3Uploader Instance = new S3Uploader();
		private static readonly ConcurrentQueue<string> Objects = new ConcurrentQueue<string>();
		protected S3Uploader()
		{

		}
		public string CacheFolder { get; set; }
		public string BucketName { get; set; }
		/// <summary>
		/// When set, this replaces CacheFolder\Upload as the folder that is created and scanned.
		/// </summary>
		public string UploadFolder { get; set; }
		public async Task<bool> Ready()
		{
			if (string.IsNullOrEmpty(BucketName))
			{
				return false;
			}
			var folder = Path.Combine(CacheFolder, "Upload");
			if (!string.IsNullOrEmpty(UploadFolder))
			{
				folder = UploadFolder;
			}
			folder.CreateDirectoryIfNotExists();
			// Buckets is null only before the first GetBucketNames call, which fills it, so the
			// ContainsKey check below always runs on a populated cache.
			if (Buckets == null)
			{
				var bucketNames = await GetBucketNames();
				if (bucketNames.Contains(BucketName))
				{
					return true;
				}
			}
			if (Buckets.ContainsKey(BucketName))
			{
				return true;
			}
			using (var awsS3Client = S3Manager.Instance.GetS3Client())
			{
				// A successful create adds the bucket to the cache, so later calls make no
				// request.
				var response = await awsS3Client.PutBucketAsync(BucketName);
				if (response.HttpStatusCode == HttpStatusCode.OK)
				{
					Buckets.TryAdd(BucketName, DateTime.UtcNow);
					return true;
				}
			}
			return false;
		}
		private int LoadS3Files()
		{
			var folder = Path.Combine(CacheFolder, "Upload");
			if (!string.IsNullOrEmpty(UploadFolder))
			{
				folder = UploadFolder;
			}
			folder.CreateDirectoryIfNotExists();
			var files = Directory.GetFiles(folder, "*.s3", SearchOption.TopDirectoryOnly);
			var result = 0;
			foreach (var file in files)
			{
				if (Enqueue(file))
				{
					result++;
				}
			}
			return result;
		}
		public bool Enqueue(string file)
		{
			try
			{
				if (Objects.Contains(file))
				{
					return true;
				}
				Objects.Enqueue(file);
				return true;
			}
			catch (Exception e)
			{
				Error("Failed enqueue upload.", e);
				return false;
			}
		}
		/// <summary>
		/// Static cache of bucket name to creation time, shared with Ready. ListBucketsAsync loads
		/// it once, and afterwards only Ready adds to it.
		/// </summary>
		private static ConcurrentDictionary<string, DateTime> Buckets = null;
		public async Task<string[]> GetBucketNames()
		{
			if (Buckets == null)
			{
				Buckets = new ConcurrentDictionary<string, DateTime>();
				using (var awsS3Client = S3Manager.Instance.GetS3Client())
				{
					var r = await awsS3Client.ListBucketsAsync();
					// On a non-OK response the cache stays empty but no longer null, so the list
					// is not requested again.
					if (r.HttpStatusCode == HttpStatusCode.OK)
					{
						foreach (var bucket in r.Buckets)
						{
							Buckets.TryAdd(bucket.BucketName, bucket.CreationDate);
						}
					}
					else
					{
						Warning($"Uploader:{r.HttpStatusCode} ListBucketsAsync");
					}
				}
			}
			return Buckets.Keys.ToArray();
		}
		protected override async Task ElapsedAction(CancellationToken cancelToken)
		{
			var uploaded = 0;
			if (Objects.Count > 0)
			{
				using (var model = S3Manager.Instance.GetS3Model(BucketName))
				{
					while (Objects.TryDequeue(out var file))
					{
						// For example, "x.s3" on machine "HOST" becomes "x.s3HOST", which no
						// longer matches "*.s3", so the rescan ignores the in-flight copy.
						var uploadFile = $"{file}{Environment.MachineName}";
						try
						{
							if (!File.Exists(file))
							{
								continue;
							}
							// A leftover in-flight copy from an earlier run is superseded by this
							// file and removed.
							if (File.Exists(uploadFile))
							{
								File.Delete(uploadFile);
							}
							File.Move(file, uploadFile);
							if (File.Exists(uploadFile))
							{
								// The hash at the end of the flattened key holds no underscore, so the
								// last underscore and one after a leading "keyimage" become slashes
								// again; a pacs name keeps its own.
								var result = await model.Upload(Regex.Replace(Path.GetFileNameWithoutExtension(file), "(?<=^keyimage)_|_(?=[^_]*$)", "/"), uploadFile);
								if (result == HttpStatusCode.OK)
								{
									File.Delete(uploadFile);
									uploaded++;
									continue;
								}

								// i records which recovery ran, for the warning. It is 1 when the
								// original name is free and the file goes back for a retry, and 2
								// when a newer file with that name has arrived and this copy is
								// set aside with "delete_ok" appended.
								var i = 0;
								try
								{
									if (!File.Exists(file))
									{
										i = 1;
										File.Move(uploadFile, file);
									}
									else
									{
										i = 2;
										File.Move(uploadFile, $"{uploadFile}delete_ok");
									}
								}
								catch (Exception)
								{
									// If that move throws, a UTC timestamp suffix keeps the copy
									// clear of the name the next upload will use.
									File.Move(uploadFile, $"{uploadFile}{DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")}");
								}
								Warning($"Uploader:{result}:{i} -> {uploadFile}");
							}
						}
						catch (Exception e)
						{
							Error("Failed file upload.", e);
							try
							{
								if (File.Exists(uploadFile) && !File.Exists(file))
								{
									File.Move(uploadFile, file);
								}
							}
							catch (Exception ex)
							{
								Error("Failed file restore.", ex);
							}
						}
					}
				}
			}
			LoadS3Files();
			// Repeats only while this pass uploaded something, more files are queued and no
			// cancellation is requested; otherwise the next tick resumes.
			if (uploaded > 0 && Objects.Count > 0 && !cancelToken.IsCancellationRequested)
			{
				await ElapsedAction(cancelToken);
			}
		}
	}
}
