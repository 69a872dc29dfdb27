/*
 * Reads a zip archive fully into memory and, on each enumeration, turns its entries into
 * MemoryFileInfo items suited to MemoryFileSystem. For every entry, its containing directory is
 * yielded first as a directory item, once per directory. The file itself follows, with its
 * contents copied out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CALVATIA.Owin.FileSystems
{
  public class ZipEnumerator : IEnumerable<MemoryFileInfo>
  {
    protected ZipEnumerator()
    {

    }

    /// <summary>
    /// Load files from a stream
    /// </summary>
    public ZipEnumerator(Stream stream)
    {
      // Stream.Length requires a seekable stream.
      long streamlength = stream.Length;
      Data = new byte[streamlength];
      stream.Read(Data, 0, (int)streamlength);
    }

    /// <summary>
    /// Load files from a zip file on disk
    /// </summary>
    /// <param name="filePath"></param>
    public ZipEnumerator(string filePath)
    {
      Data = File.ReadAllBytes(filePath);
    }

    public byte[] Data { get; }

    public IEnumerator<MemoryFileInfo> GetEnumerator()
    {
      // Each enumeration reopens the archive from Data, so it can be enumerated repeatedly. The
      // archive stays open until the enumerator is disposed.
      using (MemoryStream zipStream = new MemoryStream(Data))
      {
        using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
        {
          HashSet<string> directories = new HashSet<string>();
          foreach (ZipArchiveEntry fileinfo in zip.Entries)
          {
            string directory = Path.GetDirectoryName(fileinfo.FullName).ToLower();
            string subpath = "\\";

            // For the entry docs/img/a.png, the directory item yielded is img under /docs, stamped
            // with that entry's time. Directories above it are not added here.
            if (!(string.IsNullOrEmpty(directory)))
            {
              // Setup directory information
              subpath = Path.GetDirectoryName(directory);
              if (string.IsNullOrEmpty(subpath))
                subpath = "\\";
              subpath = "/" + subpath.Replace('\\', '/').TrimStart('/');
              string dirname = Path.GetFileName(directory).Replace('\\', '/');

              if (!(directories.Contains(directory)))
              {
                directories.Add(directory);
                yield return new MemoryFileInfo(subpath, dirname, fileinfo.LastWriteTime.UtcDateTime);
              }
            }

            // Setup Directory/File info for fileinfo
            string name = fileinfo.FullName.TrimEnd('\\').ToLower().Replace('\\', '/');
            int lastSlash = name.LastIndexOf('/');
            subpath = "/";
            if (lastSlash > -1)
            {
              subpath += name.Substring(0, lastSlash);
              name = name.Substring(lastSlash + 1);
            }

            // Don't return System Files
            if (name.Length > 0 && name != "thumbs.db")
            {
              // Return the File
              using (Stream ms = fileinfo.Open())
              {
                byte[] contents = new byte[fileinfo.Length];
                int total = 0;
                // An entry stream may return fewer bytes than asked, so reading loops until the
                // buffer is full or the stream ends.
                while (total < contents.Length)
                {
                  int read = ms.Read(contents, total, contents.Length - total);
                  if (read == 0)
                    break;
                  total += read;
                }

                yield return new MemoryFileInfo(subpath, name, fileinfo.LastWriteTime.UtcDateTime, contents);
              }
            }
          }
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
