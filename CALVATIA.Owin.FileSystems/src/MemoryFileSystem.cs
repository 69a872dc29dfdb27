/*
 * Serves an in-memory file tree. Add files every entry into a listing keyed by its SubPath, and
 * files also into a lookup keyed by their full lowercased path. The two Try methods query these
 * after normalizing the requested path.
 */
using Microsoft.Owin.FileSystems;
using System;
using System.Collections.Generic;
using System.IO;

namespace CALVATIA.Owin.FileSystems
{
  public class MemoryFileSystem : IFileSystem
  {
    public Dictionary<string, ICollection<IFileInfo>> Directories = new Dictionary<string, ICollection<IFileInfo>>();
    public Dictionary<string, IFileInfo> Files = new Dictionary<string, IFileInfo>();

    public MemoryFileSystem()
    {

    }

    public MemoryFileSystem(IEnumerable<MemoryFileInfo> files)
    {
      foreach (var item in files)
        Add(item);
    }

    public MemoryFileSystem(string root)
    {
      foreach (var item in new PhysicalDirectoryEnumerator(root))
        Add(new MemoryFileInfo(item));
    }

    public void Add(MemoryFileInfo info)
    {
      // Add Directory
      if (!Directories.ContainsKey(info.SubPath))
        Directories.Add(info.SubPath, new List<IFileInfo>());
      // A directory entry goes into its parent's listing. Its own listing only appears once
      // something is added with its path as SubPath.
      Directories[info.SubPath].Add(info);

      // Add File
      if (!info.IsDirectory)
        Files.Add((info.SubPath.TrimEnd('/') + "/" + info.Name), info);
    }

    public bool TryGetDirectoryContents(string subpath, out IEnumerable<IFileInfo> contents)
    {
      contents = null;
      // Img/ and /img both become /img, and / stays /.
      string safeSubpath = "/" + subpath.ToLower().TrimStart('/').TrimEnd('/');
      // Check if referring to a file (has extension)
      if (!String.IsNullOrEmpty(Path.GetExtension("http:/" + safeSubpath)))
        return false;
      if (Directories.ContainsKey(safeSubpath))
      {
        contents = Directories[safeSubpath];
        return true;
      }

      return false;
    }

    public bool TryGetFileInfo(string subpath, out IFileInfo fileInfo)
    {
      fileInfo = null;
      string safeSubpath = "/" + subpath.ToLower().TrimStart('/');
      if (Files.ContainsKey(safeSubpath))
      {
        fileInfo = Files[safeSubpath];
        return true;
      }
      return false;
    }
  }
}
