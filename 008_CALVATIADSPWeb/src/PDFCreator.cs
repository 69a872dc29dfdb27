using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CALVATIA.PDF
{
	/// <summary>
	/// Turns report HTML into PDF bytes by handing it on to the wkhtmltopdf program (Debian package
	/// wkhtmltopdf). Header and footer are HTML repeated on every page; their sizes are the top and
	/// bottom page margins in millimetres (0 keeps the program's default).
	/// </summary>
	public class PDFCreator
	{
		/// <summary>
		/// Told of a failure as (class, member, message, exception) before the exception is thrown
		/// on.
		/// </summary>
		public Action<string, string, string, Exception> ErrorHandler { get; set; }

		public string ToolPath { get; set; } = "wkhtmltopdf";

		public Task<byte[]> Create(string html, bool rtl, string header, string footer, int headerSize, int footerSize, string tempPath, string name)
		{
			return Task.Run(() =>
			{
				var folder = Path.Combine(string.IsNullOrEmpty(tempPath) ? Path.GetTempPath() : tempPath, name + "_" + Guid.NewGuid().ToString("N"));
				try
				{
					Directory.CreateDirectory(folder);
					var args = new StringBuilder("--quiet --encoding utf-8");
					if (headerSize > 0)
						args.Append(" --margin-top ").Append(headerSize).Append("mm");
					if (footerSize > 0)
						args.Append(" --margin-bottom ").Append(footerSize).Append("mm");
					if (!string.IsNullOrEmpty(header))
						args.Append(" --header-html \"").Append(WritePage(folder, "header.html", header, rtl)).Append('"');
					if (!string.IsNullOrEmpty(footer))
						args.Append(" --footer-html \"").Append(WritePage(folder, "footer.html", footer, rtl)).Append('"');
					var output = Path.Combine(folder, "out.pdf");
					args.Append(" \"").Append(WritePage(folder, "page.html", html, rtl)).Append("\" \"").Append(output).Append('"');

					var info = new ProcessStartInfo(ToolPath, args.ToString())
					{
						UseShellExecute = false,
						CreateNoWindow = true,
						RedirectStandardError = true,
						RedirectStandardOutput = true,
					};
					// Lets the program draw without a display.
					info.EnvironmentVariables["QT_QPA_PLATFORM"] = "offscreen";
					string error;
					using (var process = Process.Start(info))
					{
						var stdout = process.StandardOutput.ReadToEndAsync();
						error = process.StandardError.ReadToEnd();
						stdout.Wait();
						process.WaitForExit();
					}
					// The program may exit non-zero over a resource it could not load and still
					// write the document, so the file decides.
					if (!File.Exists(output) || new FileInfo(output).Length == 0)
						throw new InvalidOperationException(ToolPath + " wrote no PDF: " + error);
					return File.ReadAllBytes(output);
				}
				catch (Exception ex)
				{
					ErrorHandler?.Invoke(GetType().FullName, nameof(Create), "Failed to create the PDF " + name + ".", ex);
					throw;
				}
				finally
				{
					try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { }
				}
			});
		}

		/// <summary>
		/// A fragment is wrapped in a UTF-8 document, which the program needs for header and
		/// footer; rtl sets the direction on the html element.
		/// </summary>
		static string WritePage(string folder, string file, string html, bool rtl)
		{
			var dir = rtl ? " dir=\"rtl\"" : "";
			var index = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
			if (index < 0)
				html = "<!DOCTYPE html><html" + dir + "><head><meta charset=\"utf-8\"></head><body>" + html + "</body></html>";
			else if (rtl)
				html = html.Insert(index + 5, dir);
			var path = Path.Combine(folder, file);
			File.WriteAllText(path, html, new UTF8Encoding(false));
			return path;
		}
	}
}
