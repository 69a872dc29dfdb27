/*
 * Describes one file or directory found on disk as an IFileInfo. It records a lowercased,
 * forward-slash SubPath of the item's parent relative to a root path. Files can be opened for
 * reading; directories cannot.
 */
using Microsoft.Owin.FileSystems;
using System;
using System.IO;

namespace CALVATIA.Owin.FileSystems
{
  public class ItemInfo : IFileInfo
  {
    protected ItemInfo()
    {

    }

    /// <summary>
    /// root must be a prefix of the parent's full path. An equal length means the parent is the
    /// root itself, which gives SubPath "/".
    /// </summary>
    public ItemInfo(DirectoryInfo info, string root)
    {
      IsDirectory = true;
      LastModified = info.LastWriteTimeUtc;
      Name = info.Name;
      if (info.Parent.FullName.Length == root.Length)
      {
        SubPath = "/";
      }
      else
      {
        // For root C:\site and parent C:\site\img, the remainder \img becomes /img.
        SubPath = info.Parent.FullName.Substring(root.Length).Replace('\\', '/').ToLower();
      }
      PhysicalPath = info.FullName.ToLower();
    }

    public ItemInfo(FileInfo info, string root)
    {
      IsDirectory = false;
      Name = info.Name;
      if (info.DirectoryName.Length == root.Length)
      {
        SubPath = "/";
      }
      else
      {
        SubPath = info.DirectoryName.Substring(root.Length).Replace('\\', '/').ToLower();
      }
      LastModified = info.LastWriteTimeUtc;
      Length = info.Length;
      PhysicalPath = info.FullName.ToLower();
    }

    public string SubPath { get; set; }
    public bool IsDirectory { get; }
    public DateTime LastModified { get; }
    public long Length { get; }
    public string Name { get; }
    public string PhysicalPath { get; }

    public Stream CreateReadStream()
    {
      if (IsDirectory)
        throw new NotSupportedException();
      return new FileStream(PhysicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
  }
}
