/*
 * Holds a file or directory entirely in memory, either copied from an ItemInfo or built directly
 * from a name, path and bytes. Name and SubPath are lowercased, and null becomes empty.
 */
using Microsoft.Owin.FileSystems;
using System;
using System.IO;
using System.IO.Compression;

namespace CALVATIA.Owin.FileSystems
{
  public class MemoryFileInfo : IFileInfo
  {
    protected MemoryFileInfo()
    {

    }

    public MemoryFileInfo(ItemInfo info)
    {
      IsDirectory = info.IsDirectory;
      LastModified = info.LastModified;
      Name = (info.Name ?? "").ToLower();
      SubPath = (info.SubPath ?? "").ToLower();
      if (!IsDirectory)
      {
        using (var fs = info.CreateReadStream())
        {
          // The cast to int means the source file's Length must fit in an int.
          Contents = new byte[info.Length];
          fs.Read(Contents, 0, (int)info.Length);
        }
      }
    }

    public MemoryFileInfo(string subpath, string name, DateTime lastModified)
    {
      IsDirectory = true;
      LastModified = lastModified;
      Name = (name ?? "").ToLower();
      SubPath = (subpath ?? "").ToLower();
      Contents = new byte[0];
    }

    public MemoryFileInfo(string subpath, string name, DateTime lastModified, byte[] contents)
    {
      IsDirectory = false;
      Contents = contents ?? new byte[0];
      Name = (name ?? "").ToLower();
      SubPath = (subpath ?? "").ToLower();
      LastModified = lastModified;
    }

    private byte[] Contents { get; }
    public string SubPath { get; }
    public bool IsDirectory { get; }
    public DateTime LastModified { get; }
    public long Length { get { return Contents.Length; } }
    public string Name { get; }
    /// <summary>
    /// No file on disk backs these entries, so there is no physical path.
    /// </summary>
    public string PhysicalPath { get { return ""; } }

    public Stream CreateReadStream()
    {
      // Each call gives a new stream over the same Contents array, starting at position zero.
      return new MemoryStream(Contents);
    }
  }
}
