/*
 * Reads a zip archive from disk into memory and lazily yields one MemoryFileInfo per entry, with
 * the entry's lowercased path split into parent directory and final name. Directories carry no
 * content, while files are extracted into byte arrays. Each GetEnumerator call rereads the file.
 */
using System.IO;
using System.Collections.Generic;
using Ionic.Zip;

namespace CALVATIA.Owin.FileSystems
{
    public class ZipDirectoryEnumerator : IEnumerable<MemoryFileInfo>
    {
        protected ZipDirectoryEnumerator()
        {
        }

        public ZipDirectoryEnumerator(string filePath)
        {
            FilePath = filePath;
        }

        public ZipDirectoryEnumerator(string filePath, string password)
        {
            FilePath = filePath;
            Password = password;
        }

        public string FilePath { get; }

        protected string Password { get; }

        public IEnumerator<MemoryFileInfo> GetEnumerator()
        {
            byte[] ab = File.ReadAllBytes(FilePath);

            using (var zipStream = new MemoryStream(ab))
            {
                using (var zip = ZipFile.Read(zipStream))
                {
                    // A null or empty password is not applied.
                    if (!string.IsNullOrEmpty(Password))
                    {
                        zip.Password = Password;
                    }

                    foreach (var e in zip)
                    {
                        // Removing the trailing slash of directory entries lets them split like
                        // files, e.g. "Docs/Img/" becomes "docs/img".
                        var name = e.FileName.TrimEnd('/').ToLower();
                        var parent = "/";

                        // For "docs/img", i is 4, so parent is "/docs" and name is "img"; entries
                        // without a slash keep parent "/".
                        var i = name.LastIndexOf('/');
                        if (i > -1)
                        {
                            parent += name.Substring(0, i);
                            name = name.Substring(++i);
                        }

                        // Because the name is lowercased, "Thumbs.db" is skipped at any depth.
                        if (name == "thumbs.db")
                        {
                            continue;
                        }

                        if (e.IsDirectory)
                        {
                            yield return new MemoryFileInfo(parent, name, e.LastModified);
                        }
                        else
                        {
                            using (var ms = new MemoryStream())
                            {
                                e.Extract(ms);
                                yield return new MemoryFileInfo(parent, name, e.LastModified, ms.ToArray());
                            }
                        }
                    }
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
