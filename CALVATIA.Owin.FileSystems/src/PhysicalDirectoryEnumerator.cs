using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CALVATIA.Owin.FileSystems
{
  /// <summary>
  /// Every folder and file below a root folder on disk, at any depth, each with its SubPath taken
  /// relative to the root.
  /// </summary>
  public class PhysicalDirectoryEnumerator : IEnumerable<ItemInfo>
  {
    public PhysicalDirectoryEnumerator(string root)
    {
      Root = root;
    }

    public string Root { get; }

    public IEnumerator<ItemInfo> GetEnumerator()
    {
      var root = new DirectoryInfo(Root);
      // ItemInfo cuts the root prefix off each parent path, so the root must not end with a separator.
      var rootPath = root.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      foreach (var directory in root.EnumerateDirectories("*", SearchOption.AllDirectories))
        yield return new ItemInfo(directory, rootPath);
      foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
        yield return new ItemInfo(file, rootPath);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
