using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CALVATIA.PDF
{
	/// <summary>
	/// Turns report HTML into PDF bytes by handing it on to the wkhtmltopdf program (Debian package
	/// wkhtmltopdf). Debian's build cannot repeat HTML headers on each page, so header and footer
	/// are placed once, before and after the page content; their sizes are their least heights in
	/// millimetres.
	/// </summary>
	public class PDFCreator
	{
		/// <summary>
		/// Told of a failure as (class, member, message, exception) before the exception is thrown
		/// on.
		/// </summary>
		public Action<string, string, string, Exception> ErrorHandler { get; set; }

		const string Tool = "wkhtmltopdf";

		public Task<byte[]> Create(string html, bool rtl, string header, string footer, int headerSize, int footerSize, string tempPath, string name)
		{
			return Task.Run(() =>
			{
				var folder = Path.Combine(string.IsNullOrEmpty(tempPath) ? Path.GetTempPath() : tempPath, name + "_" + Guid.NewGuid().ToString("N"));
				try
				{
					Directory.CreateDirectory(folder);
					var page = Path.Combine(folder, "page.html");
					File.WriteAllText(page, Compose(html, rtl, Block(header, headerSize), Block(footer, footerSize)), new UTF8Encoding(false));
					var output = Path.Combine(folder, "out.pdf");
					var args = "--quiet --encoding utf-8 \"" + page + "\" \"" + output + "\"";

					var info = new ProcessStartInfo(Tool, args)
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
						throw new InvalidOperationException(Tool + " wrote no PDF: " + error);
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

		static string Block(string html, int size)
		{
			if (string.IsNullOrEmpty(html)) return "";
			return "<div style=\"min-height:" + size + "mm\">" + html + "</div>";
		}

		/// <summary>
		/// header goes first in the body and footer last; a fragment is wrapped in a UTF-8 document.
		/// rtl sets the direction on the html element.
		/// </summary>
		static string Compose(string html, bool rtl, string header, string footer)
		{
			var dir = rtl ? " dir=\"rtl\"" : "";
			var body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
			if (body < 0)
				return "<!DOCTYPE html><html" + dir + "><head><meta charset=\"utf-8\"></head><body>" + header + html + footer + "</body></html>";
			html = html.Insert(html.IndexOf('>', body) + 1, header);
			var end = html.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
			html = end < 0 ? html + footer : html.Insert(end, footer);
			var root = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
			return rtl && root >= 0 ? html.Insert(root + 5, dir) : html;
		}
	}
}
