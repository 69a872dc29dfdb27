using CALVATIA.ServiceModel.Blob;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CALVATIA.DSP
{
	/// <summary>
	/// Single background worker that uploads .blob files from the cache Upload folder to the
	/// configured bucket.
	/// </summary>
	public class BlobUploader : CALVATIA.ServiceModel.ActionTimer
	{
		public static readonly BlobUploader Instance = new BlobUploader();
		protected BlobUploader()
		{

		}
		public string CacheFolder { get; set; }
		public string BucketName { get; set; }
		private static readonly ConcurrentQueue<string> Objects = new ConcurrentQueue<string>();
		/// <summary>
		/// False when no bucket name is set or the bucket still does not exist after one create
		/// attempt.
		/// </summary>
		public async Task<bool> Ready()
		{
			if (string.IsNullOrEmpty(BucketName))
			{
				return false;
			}
			Path.Combine(CacheFolder, "Upload").CreateDirectoryIfNotExists();
			var model = CALVATIA.ServiceModel.Blob.BlobManager.Instance.GetBlobModel(BucketName);
			if (await model.BucketExists())
			{
				return true;
			}
			await model.BucketCreate();
			if (await model.BucketExists())
			{
				return true;
			}
			return false;
		}
		private int LoadBlobFiles()
		{
			var uploadFolder = Path.Combine(CacheFolder, "Upload");
			uploadFolder.CreateDirectoryIfNotExists();
			var files = Directory.GetFiles(uploadFolder, "*.blob", SearchOption.TopDirectoryOnly);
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
				// Skips files already queued, so repeated folder scans do not queue the same file
				// twice; the check is not atomic with the enqueue.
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

		protected override async Task ElapsedAction(CancellationToken cancelToken)
		{
			var failed = false;
			if (Objects.Count > 0)
			{
				var model = CALVATIA.ServiceModel.Blob.BlobManager.Instance.GetBlobModel(BucketName);
				while (Objects.TryDequeue(out var file))
				{
					// The file is renamed with the machine name appended so the .blob scan no
					// longer matches it while the upload is in flight.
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
							// The name without ".blob" is the flattened key. The hash at its end
							// holds no underscore, so the last underscore and one after a leading
							// "keyimage" become slashes again; a pacs name keeps its own.
							if (await model.Upload(Regex.Replace(Path.GetFileNameWithoutExtension(file), "(?<=^keyimage)_|_(?=[^_]*$)", "/"), uploadFile))
							{
								File.Delete(uploadFile);
								continue;
							}
							// On failure the file gets its .blob name back so the next scan
							// retries it.
							File.Move(uploadFile, file);
							failed = true;
							Warning($"Uploader: Faild -> {uploadFile}");
						}
					}
					catch (Exception e)
					{
						failed = true;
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
			LoadBlobFiles();
			if (!failed && Objects.Count > 0)
			{
				// Runs again while new files keep arriving and no upload failed in this pass;
				// failed files wait for the next timer tick.
				await ElapsedAction(cancelToken);
			}
		}
	}
}
