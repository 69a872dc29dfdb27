// Stand-in for Katana's IFileSystem and IFileInfo (Microsoft.Owin.FileSystems), with the members that
// CALVATIA.Owin.FileSystems implements and the file server reads.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin.FileSystems
{
    public interface IFileInfo
    {
        string Name { get; }
        bool IsDirectory { get; }
        Stream CreateReadStream();
    }

    public interface IFileSystem
    {
        bool TryGetFileInfo(string subpath, out IFileInfo fileInfo);
        bool TryGetDirectoryContents(string subpath, out IEnumerable<IFileInfo> contents);
    }
}
