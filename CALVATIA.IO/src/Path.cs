using System.IO;

namespace CALVATIA.IO
{
    public static class Path
    {
        /// <summary>
        /// True for a UNC path or a path on a drive of type Network.
        /// </summary>
        public static bool IsNetworkDrive(string path)
        {
            if (path.StartsWith(@"\\") || path.StartsWith("//"))
            {
                return true;
            }

            return new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path))).DriveType == DriveType.Network;
        }
    }
}
