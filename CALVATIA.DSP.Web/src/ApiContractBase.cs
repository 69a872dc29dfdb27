/*
 * Base class for LightNode API endpoints that wraps each call in timing, logging, request-body
 * capture and a per-connection admission check, plus helpers that write files, streams and text
 * straight to the OWIN response. Everything comes from the per-request Environment dictionary: the
 * handler under "ModelHandler", the caller under "Account", the request headers and body, and the
 * response headers and body. A derived endpoint calls one of the Run overloads. Run logs Start,
 * copies the body into the "APIEvent" record, asks the handler to accept the connection key, runs
 * the work and then logs Stop with the elapsed time. Failures reach LightNode as
 * ReturnStatusCodeException, and unexpected exceptions become status 500.
 */
using CALVATIA.DSP.Entities;
using LightNode.Core;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace CALVATIA.DSP.Web
{
	public abstract class ApiContractBase : LightNodeContract, ISignedApiContract
	{
		/// <summary>
		/// Starts empty so SignedId can tell an unresolved caller from a resolved account id.
		/// </summary>
		string _id = "";
		string _name;
		IApiHandler _handler;
		protected abstract string GetConnectionKey();
    public string SignedId
    {
      get
      {
        // Cached once non-empty. While no "Account" entry exists, the lookup is repeated on every
        // read and the result is the empty string.
        if (!string.IsNullOrEmpty(_id)) return _id;
        if (Environment.ContainsKey("Account"))
          if (Environment["Account"] != null)
            _id = Environment["Account"].ToString();
        return _id;
      }
    }
		public virtual bool IsTeleradiologyInstitution
		{
			get { return false; }
		}
		public virtual bool IsTeleradiologyCompany
		{
			get { return false; }
		}
		public virtual bool IsTeleradiologyRadiologist
		{
			get { return false; }
		}
		protected IApiHandler ApiHandler
		{
			get
			{
				// Fetched from the environment on first use and reused for the rest of this
				// contract instance.
				if (_handler == null)
					_handler = (IApiHandler)Environment["ModelHandler"];
				
				return _handler;
			}
		}
		protected IWebServerLogger Logger
		{
			get { return ApiHandler.WebServerLogger; }
		}
		protected string ErrorMessage { get; set; } = "An error occurred while processing.";
		protected string IPAddress
		{
			get { return Environment["IP"].ToString(); }
		}
		protected string Host
		{
			get { return Environment["Host"].ToString(); }
		}
		protected string Id
		{
			get { return ApiHandler.Id; }
		}

		/// <summary>
		/// The logging helpers do nothing when the handler has no logger. memberName is filled by
		/// the compiler with the calling method's name, so the Run overloads pass their own
		/// memberName on to keep the endpoint's name in the log.
		/// </summary>
		void Start([CallerMemberName] string memberName = "")
		{
			if (Logger == null) return;
			Logger.Start(ApiHandler.Id, ClassName, memberName);
		}
		void Stop(bool interrupted, double elapsed, [CallerMemberName] string memberName = "")
		{
			if (Logger == null) return;
			Logger.Stop(ApiHandler.Id, ClassName, memberName, interrupted, elapsed);
		}
		protected void Warning(string message, [CallerMemberName] string memberName = "")
		{
			if (Logger == null) return;
			Logger.Warning(ApiHandler.Id, ClassName, memberName, message);
		}
		protected void Error(string message, Exception ex, [CallerMemberName] string memberName = "")
		{
			if (Logger == null) return;
			Logger.Error(ApiHandler.Id, ClassName, memberName, message, ex);
		}

		protected string ClassName
		{
			get
			{
				// Uses the runtime type, so a derived endpoint logs under its own full name, e.g.
				// CALVATIA.DSP.Web.Languages.
				if (_name == null)
					_name = GetType().FullName;
				return _name;
			}
		}
		/// <summary>
		/// Unlike Run, this skips body capture and refreshes the connection with KeepAlive instead
		/// of asking for admission. It ignores the KeepAlive result and returns the handler's last
		/// update time for the page. Every status-code exception is logged as a warning, including
		/// 204.
		/// </summary>
		protected Task<DateTime> OnHeartBeat(string page, [CallerMemberName] string memberName = "")
		{
			return Task.Run(async () =>
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				try
				{
					Start(memberName);
					await KeepAlive().ConfigureAwait(false);
					Environment.Add("Status", 200);
					sw.Stop();
					Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
					return ApiHandler.GetLastUpdate(page);
				}
				catch (ReturnStatusCodeException ex)
				{
					sw.Stop();
					Warning("Status code " + ex.StatusCode, memberName);
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw;
				}
				catch (Exception ex)
				{
					sw.Stop();
					Error(ErrorMessage, ex, memberName);
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
		/// <summary>
		/// Appends the request body to the APIEvent record, if one is present, for logging.
		/// Multipart bodies are not read; only a marker is appended.
		/// </summary>
		void ReadBody()
		{
			if (Environment.ContainsKey("APIEvent"))
			{
				Event a;
				if ((a = Environment["APIEvent"] as Event) != null)
				{
					if (Environment.ContainsKey("owin.RequestHeaders"))
					{
						var headers = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;
						string[] ctype;
						if (headers != null && headers.TryGetValue("Content-Type", out ctype))
						{
							if (ctype != null && ctype.Any(x => x.Contains("multipart/form-data")))
							{
								a.Content += "multipart/form-data...";
								return;
							}

							// Nothing is read when the Content-Type header is missing, because
							// this block sits inside the header check.
							if (Environment.ContainsKey("owin.RequestBody"))
							{
								Stream a1;
								if ((a1 = Environment["owin.RequestBody"] as Stream) != null)
								{
									using (StreamReader sr = new StreamReader(new UnclosableStream(a1)))
									{
										var readContent = sr.ReadToEnd();
										// Cuts the logged text at the first password field,
										// ignoring case, and replaces the rest with a marker. For
										// example, "user=a&password=x&n=1" becomes
										// "user=a&Password=***...". A body that starts with
										// "password=" is cut at position 0.
										var p = readContent.ToLower().IndexOf("&password=");
										if (p == -1 && readContent.ToLower().StartsWith("password="))
										{
											p = 0;
										}
										if (p > -1)
										{
											readContent = readContent.Substring(0, p) + "&Password=***...";
										}
										// Applies the same cut for an html field after the
										// password cut, so it only sees what remains.
										p = readContent.ToLower().IndexOf("&html=");
										if (p > -1)
										{
											readContent = readContent.Substring(0, p) + "&html=***...";
										}
										a.Content += readContent;
									}
									// Rewinds the body so it can be read again after this logging
									// read.
									a1.Position = 0;
								}

							}
						}
					}
				}

			}
		}
		/// <summary>
		/// Wrapper for synchronous endpoints. With noneAceept true, the admission check and the
		/// WebHandler registration are both skipped. Otherwise a refused connection key ends the
		/// call with status 429 before the action runs. noLog404 silences the warning for 404, and
		/// 204 is never logged as a warning.
		/// </summary>
		protected Task Run(Action action, bool noneAceept = false, bool noLog404 = false, [CallerMemberName] string memberName = "")
		{
			return Task.Run(async () =>
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				try
				{
					Start(memberName);
					ReadBody();
					if (!noneAceept && !(await AcceptConnection().ConfigureAwait(false)))
					{
						throw new ReturnStatusCodeException(429);
					}
					// Registers this contract on the shared handler only after admission has
					// succeeded.
					if (!noneAceept)
						ApiHandler.WebHandler = this;
					action();
					Environment.Add("Status", 200);
					sw.Stop();
					Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
				}
				catch (ReturnStatusCodeException ex)
				{
					sw.Stop();
					// Status-code exceptions are expected outcomes: they are rethrown unchanged,
					// and only their logging varies.
					if (ex.StatusCode != 204 && !(ex.StatusCode == 404 && noLog404))
					{
						Warning("Status code " + ex.StatusCode, memberName);
					}
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw;
				}
				catch (Exception ex)
				{
					sw.Stop();
					// Any other exception is logged with ErrorMessage and replaced by a 500
					// status, so the client sees only the status code.
					Error(ErrorMessage, ex, memberName);
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
		/// <summary>
		/// Both connection checks succeed at once when the derived class supplies no key, so
		/// endpoints without a key are never refused. KeepAlive only refreshes the connection;
		/// AcceptConnection is the admission gate that Run uses.
		/// </summary>
		protected async Task<bool> KeepAlive()
		{
			var key = GetConnectionKey();
			if (string.IsNullOrEmpty(key)) return true;
			return await ApiHandler.AliveHTTPConnection(key).ConfigureAwait(false);
		}
		protected async Task<bool> AcceptConnection()
		{
			var key = GetConnectionKey();
			if (string.IsNullOrEmpty(key)) return true;
			return await ApiHandler.AcceptHTTPConnection(key).ConfigureAwait(false);
		}
		/// <summary>
		/// Same flow as the synchronous overload, except that the action is awaited.
		/// </summary>
		protected Task Run(Func<Task> action, bool noneAceept = false, bool noLog404 = false, [CallerMemberName] string memberName = "")
		{
			return Task.Run(async () =>
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				try
				{
					Start(memberName);
					ReadBody();
					if (!noneAceept && !(await AcceptConnection().ConfigureAwait(false)))
					{
						throw new ReturnStatusCodeException(429);
					}
					if (!noneAceept)
						ApiHandler.WebHandler = this;
					await action().ConfigureAwait(false);
					Environment.Add("Status", 200);
					sw.Stop();
					Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
				}
				catch (ReturnStatusCodeException ex)
				{
					sw.Stop();
					if (ex.StatusCode != 204 && !(ex.StatusCode == 404 && noLog404))
					{
						Warning("Status code " + ex.StatusCode, memberName);
					}
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw;
				}
				catch (Exception ex)
				{
					sw.Stop();
					Error(ErrorMessage, ex, memberName);
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
		/// <summary>
		/// Value-returning variant: the result of func becomes the task result.
		/// </summary>
		protected Task<T> Run<T>(Func<T> func, bool noneAceept = false, bool noLog404 = false, [CallerMemberName] string memberName = "")
		{
			return Task.Run(async () =>
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				try
				{
					Start(memberName);
					ReadBody();
					if (!noneAceept && !(await AcceptConnection().ConfigureAwait(false)))
					{
						throw new ReturnStatusCodeException(429);
					}
					if (!noneAceept)
						ApiHandler.WebHandler = this;
					var ret = func();
					sw.Stop();
					Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
					return ret;
				}
				catch (ReturnStatusCodeException ex)
				{
					sw.Stop();
					if (ex.StatusCode != 204 && !(ex.StatusCode == 404 && noLog404))
					{
						Warning("Status code " + ex.StatusCode, memberName);
					}
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw;
				}
				catch (Exception ex)
				{
					sw.Stop();
					Error(ErrorMessage, ex, memberName);
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
		/// <summary>
		/// Awaits the asynchronous func before stopping the timer, so the elapsed time covers the
		/// whole operation.
		/// </summary>
		protected Task<T> Run<T>(Func<Task<T>> func, bool noneAceept = false, bool noLog404 = false, [CallerMemberName] string memberName = "")
		{
			return Task.Run(async () =>
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				try
				{
					Start(memberName);
					ReadBody();
					if (!noneAceept && !(await AcceptConnection().ConfigureAwait(false)))
					{
						throw new ReturnStatusCodeException(429);
					}
					if (!noneAceept)
						ApiHandler.WebHandler = this;
					var ret= await func().ConfigureAwait(false);
					sw.Stop();
					Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
					return ret;
				}
				catch (ReturnStatusCodeException ex)
				{
					sw.Stop();
					if (ex.StatusCode != 204 && !(ex.StatusCode == 404 && noLog404))
					{
						Warning("Status code " + ex.StatusCode, memberName);
					}
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw;
				}
				catch (Exception ex)
				{
					sw.Stop();
					Error(ErrorMessage, ex, memberName);
					Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
		/// <summary>
		/// Streams a file as a download. The media type comes from the extension with case ignored,
		/// so ".ZIP" also gets the zip type. The file name is URL-encoded into the UTF-8 filename*
		/// form of Content-Disposition.
		/// </summary>
		protected Task WriteFileToOwin(FileInfo fileInfo)
		{
			string fileName = fileInfo.Name;
			string mediaType = "application/octet-stream";
			if (fileInfo.Extension.ToLower() == ".zip")
			{
				mediaType = "application/x-zip-compressed";
			}
			var headers = (IDictionary<string, string[]>)(Environment["owin.ResponseHeaders"]);
			headers["Content-Type"] = new[] { mediaType };
			headers["Content-Length"] = new[] { fileInfo.Length.ToString() };
			headers["Content-Disposition"] = new[] { "attachment; filename*=utf-8''" + HttpUtility.UrlEncode(fileName) };
			var fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
			var responseStream = (Stream)Environment["owin.ResponseBody"];
			// The file is closed in a continuation, which runs whether the copy completed or
			// failed.
			return fileStream.CopyToAsync(responseStream).ContinueWith(t =>
			{
				fileStream.Close();
			});
		}

		/// <summary>
		/// Content-Length is taken from stream.Length, so the stream must report its length.
		/// Copying starts at the stream's current position, and the stream is closed afterwards.
		/// </summary>
		protected Task WriteStreamToOwin(Stream stream, string mediaType = "application/octet-stream", string disposition = "")
		{
			var headers = (IDictionary<string, string[]>)(Environment["owin.ResponseHeaders"]);
			headers["Content-Type"] = new[] { mediaType };
			headers["Content-Length"] = new[] { stream.Length.ToString() };
			if (!string.IsNullOrEmpty(disposition))
			{
				headers["Content-Disposition"] = new[] { "attachment; filename*=utf-8''" + HttpUtility.UrlEncode(disposition) };
			}
			var responseStream = (Stream)Environment["owin.ResponseBody"];

			return stream.CopyToAsync(responseStream).ContinueWith(t =>
				{
					stream.Close();
				});
		}

		protected Task WriteStreamToOwin(string text, string mediaType = "application/octet-stream", string disposition = "")
		{
			var headers = (IDictionary<string, string[]>)(Environment["owin.ResponseHeaders"]);
			var bytes = Encoding.UTF8.GetBytes(text);
			// A UTF-8 byte order mark is prepended, so "abc" becomes 6 bytes and Content-Length is
			// 6.
			bytes = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray();

			var stream = new MemoryStream(bytes);
			stream.Position = 0;

			headers["Content-Type"] = new[] { mediaType };
			headers["Content-Length"] = new[] { stream.Length.ToString() };
			if (!string.IsNullOrEmpty(disposition))
			{
				headers["Content-Disposition"] = new[] { "attachment; filename*=utf-8''" + HttpUtility.UrlEncode(disposition) };
			}
			var responseStream = (Stream)Environment["owin.ResponseBody"];
			return stream.CopyToAsync(responseStream).ContinueWith(t =>
				{
					stream.Close();
				});
		}

		/// <summary>
		/// Sends the text gzip-compressed, with a UTF-8 byte order mark placed before compression.
		/// </summary>
		protected Task WriteTextToOwin(string text, string mediaType = "application/octet-stream")
		{
			var headers = (IDictionary<string, string[]>)(Environment["owin.ResponseHeaders"]);

			headers["Content-Type"] = new[] { mediaType };

			var bytes = Encoding.UTF8.GetBytes(text);
			bytes = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray();

			var stream = new MemoryStream();
			// leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposal
			// flushes the compressed data into it, so Content-Length is read after this block and
			// gives the compressed size.
			using (var gzipStream = new GZipStream(stream, CompressionLevel.Fastest, true))
			{
				gzipStream.Write(bytes, 0, bytes.Length);
			}
			stream.Position = 0;

			headers["Content-Length"] = new[] { stream.Length.ToString() };
			headers["Content-Encoding"] = new[] { "gzip" };
			var responseStream = (Stream)Environment["owin.ResponseBody"];
			return stream.CopyToAsync(responseStream).ContinueWith(t =>
				{
					stream.Close();
				});
		}
	}
}
