/*
 * Mirrors .dcm instance files and per-frame report JPEGs between a main folder and any number of
 * backup folders, laid out as study/series under each root. Instances go to study/series/sop.dcm,
 * with extra frames under study/series/sop/1..n, and report images go under a Report subfolder.
 * Every public copy and delete method first passes each UID through CheckPathName, so each must be
 * a single path segment. Backup copies try every root in turn, log each failure to an .err file
 * under the main folder and then throw one BackupErrorException. Report deletes keep a copy under
 * Report/Deleted, and each delete prunes folders it left empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CALVATIA.DSP
{
    public class FileModel
    {
        public FileModel()
        {
            
        }

        /// <summary>
        /// Root for instance files, for the Report tree and for the BackupErrors logs. Every path
        /// is built from it, so a null value makes Path.Combine throw.
        /// </summary>
        public string MainFolder { get; set; }
        /// <summary>
        /// Optional mirror roots. Null or empty makes every backup method return true after its UID
        /// checks, without touching disk.
        /// </summary>
        public string[] BackupFolders { get; set; }

        /// <summary>
        /// Returns path/Report and creates it on first use, so even delete calls leave an empty
        /// Report folder under each root they visit.
        /// </summary>
        private string GetReportFolder(string path)
        {
            string report = Path.Combine(path, "Report");
            if (!Directory.Exists(report))
                Directory.CreateDirectory(report);
            return report;
        }
        /// <summary>
        /// Accepts only a name that resolves to a direct child of the current directory. "1.2.840"
        /// passes, while "a/b", "..", "." or a rooted path throws ArgumentException. Null or empty
        /// returns without a check and is left for the callers to reject.
        /// </summary>
        private static void CheckPathName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            if (Path.IsPathRooted(name))
                throw new ArgumentException("Invalid path name.", "name");

            string root = Path.GetFullPath(".");
            string full = Path.GetFullPath(Path.Combine(root, name));
            string parent = Path.GetDirectoryName(full);
            // Both sides have trailing separators trimmed and are compared case-insensitively, so
            // a root directory written with its separator still matches.
            if (parent == null || !string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid path name.", "name");
        }
        private static void CheckUIDs(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID)
        {
            CheckPathName(studyInstanceUID);
            CheckPathName(seriesInstanceUID);
            CheckPathName(sopIntanceUID);
        }
        /// <summary>
        /// Image 3, sop "1.2.3" and frame 0 give "3_1.2.3_0.jpg". Copies, deletes and error logs
        /// all use this name, so the same inputs always reach the same file.
        /// </summary>
        private string GetReportFile(string sopIntanceUID,int imageNo, int frameNo)
        {
            return imageNo + "_" + sopIntanceUID + "_" + frameNo + ".jpg";

        }
        /// <summary>
        /// Copies a report image into MainFolder/Report/study/series, replacing any earlier copy,
        /// and returns whether the destination exists afterwards. UIDs are checked first for path
        /// shape and then for emptiness. A missing source throws FileNotFoundException.
        /// </summary>
        public bool CopyMainFolderReport(string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, int imageNo, int frameNo, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);

            if (!File.Exists(sourceFile))
                throw new System.IO.FileNotFoundException("sourceFile");


            string folder = Path.Combine(GetReportFolder(MainFolder), studyInstanceUID, seriesInstanceUID);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            string destFile = Path.Combine(folder, GetReportFile(sopIntanceUID,imageNo, frameNo));
            // Overwriting lets a repeated save replace the old image. Any read-only flag is then
            // cleared, because File.Delete and an overwriting File.Copy both throw on a read-only
            // file.
            File.Copy(sourceFile, destFile, true);

            bool exists = File.Exists(destFile);
            if (exists)
            {
                var attributes = File.GetAttributes(destFile);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(destFile, attributes);
                }
            }
            return exists;
        }
        /// <summary>
        /// Copies the instance to MainFolder/study/series/sop.dcm. When more than one frame path is
        /// given, each frame goes to study/series/sop as a file named by its position. A null,
        /// empty or single-element frames array copies only the .dcm. Returns false as soon as a
        /// copy is missing, and frames copied before that stay in place.
        /// </summary>
        public bool CopyMainFolder(string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, string[] frames, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);

            if (!File.Exists(sourceFile))
                throw new System.IO.FileNotFoundException("sourceFile");


            string folder = Path.Combine(MainFolder, studyInstanceUID, seriesInstanceUID);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            string destFile = Path.Combine(folder, sopIntanceUID + ".dcm");

            bool exists = Copy(sourceFile, destFile);
            if (exists && frames != null && frames.Length > 1)
            {
                folder = Path.Combine(folder, sopIntanceUID);

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                

                for (int n = 0; n < frames.Length; n++)
                {
                    // frames[n] is stored as file n+1 with no extension, so frames[0] becomes "1".
                    destFile = Path.Combine(folder, (n + 1).ToString());
                    exists = Copy( frames[n], destFile);
                    if (!exists)
                        return exists;
                }
            }

            return exists;
        }
        /// <summary>
        /// Shared by the .dcm and frame copies. It overwrites the destination, clears read-only on
        /// the result and reports whether the file exists. A copy that fails throws instead of
        /// returning false.
        /// </summary>
        private bool Copy(string sourceFile, string destFile)
        {
            File.Copy(sourceFile, destFile, true);

            bool exists = File.Exists(destFile);

            if (exists)
            {
                var attributes = File.GetAttributes(destFile);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(destFile, attributes);
                }
            }

            return exists;
        }

        /// <summary>
        /// Moves one report image to MainFolder/Report/Deleted/study/series by copying and then
        /// deleting, and prunes the series and study folders if that left them empty. A missing
        /// image returns true before the emptiness checks run. Otherwise the result is whether the
        /// Deleted copy exists.
        /// </summary>
        public bool DeleteFromMainFolderReport(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID,int imageNo, int frameNo, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            string folder = Path.Combine(GetReportFolder(MainFolder), studyInstanceUID, seriesInstanceUID);
            string file  = Path.Combine(folder, GetReportFile(sopIntanceUID, imageNo, frameNo));

            if (!File.Exists(file))
                return true;

            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);

            if (!File.Exists(file))
                throw new System.IO.FileNotFoundException("sourceFile");


            string deleted = Path.Combine(GetReportFolder(MainFolder), "Deleted", studyInstanceUID, seriesInstanceUID);
            if (!Directory.Exists(deleted))
                Directory.CreateDirectory(deleted);

            string destFile = Path.Combine(deleted, GetReportFile(sopIntanceUID, imageNo, frameNo));
            // The copy runs before the delete so the image is kept in Deleted before the original
            // goes. If the copy throws, the original stays.
            File.Copy(file, destFile, true);

            bool exists = File.Exists(destFile);

            File.Delete(file);

            // Folders are pruned only when the Deleted copy exists and the original is gone. The
            // series folder goes first, so the study folder can then be found empty.
            bool deleteReport = exists && !File.Exists(file);


            if (deleteReport)
            {
                DeleteNoneItemFolder(folder);

                string studyFolder = Path.Combine(GetReportFolder(MainFolder), studyInstanceUID);
                DeleteNoneItemFolder(studyFolder);
            }
            return exists;
        }
        /// <summary>
        /// Deletes MainFolder/study/series/sop.dcm with its frame folder, then removes the series
        /// and study folders if they are empty. Unlike reports, nothing is kept aside. A missing
        /// .dcm returns true, and otherwise the result is true or an exception.
        /// </summary>
        public bool DeleteFromMainFolder(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            string folder = Path.Combine(MainFolder, studyInstanceUID, seriesInstanceUID);
            string file = Path.Combine(folder, sopIntanceUID + ".dcm");

            if (!File.Exists(file))
                return true;

            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);

            if (!File.Exists(file))
                throw new System.IO.FileNotFoundException("sourceFile");
            
            File.Delete(file);

            string frameDir = Path.Combine(folder, sopIntanceUID);

            if(Directory.Exists(frameDir))
            {
                // The recursive delete removes every numbered frame file that CopyMainFolder
                // wrote.
                Directory.Delete(frameDir, true);
            }

            // The series folder goes before the study folder, because the study folder can only
            // become empty once its series folder is gone.
            DeleteNoneItemFolder(folder);

            string studyFolder = Path.Combine(MainFolder, studyInstanceUID);
            DeleteNoneItemFolder(studyFolder);

            return true;
        }

        /// <summary>
        /// Applies the report move-to-Deleted of DeleteFromMainFolderReport to each backup root in
        /// order, skipping roots that lack the image. Here empty UIDs throw before anything else.
        /// Returns true when nothing throws, and an IO exception ends the loop and leaves later
        /// roots untouched.
        /// </summary>
        public bool DeleteFromBackupFoldersReport(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID,int imageNo, int frameNo, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);


            if (BackupFolders == null || BackupFolders.Length == 0)
                return true;

            foreach (string path in BackupFolders)
            {
                string folder = Path.Combine(GetReportFolder(path) , studyInstanceUID, seriesInstanceUID);
                string file = Path.Combine(folder, GetReportFile(sopIntanceUID, imageNo, frameNo));

                if (File.Exists(file))
                {
                    string deleted = Path.Combine(GetReportFolder(path), "Deleted", studyInstanceUID, seriesInstanceUID);
                    if (!Directory.Exists(deleted))
                        Directory.CreateDirectory(deleted);

                    string destFile = Path.Combine(deleted, GetReportFile(sopIntanceUID, imageNo, frameNo));
                    File.Copy(file, destFile, true);

                    File.Delete(file);


                    if (File.Exists(destFile) && !File.Exists(file))
                    {
                        DeleteNoneItemFolder(folder);

                        string studyFolder = Path.Combine(GetReportFolder(path), studyInstanceUID);
                        DeleteNoneItemFolder(studyFolder);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the .dcm and frame folder from each backup root that holds it, then prunes empty
        /// series and study folders there. Returns true when nothing throws, and an IO exception
        /// stops the loop at the current root.
        /// </summary>
        public bool DeleteFromBackupFolders(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);


            if (BackupFolders == null || BackupFolders.Length == 0)
                return true;

            foreach (string path in BackupFolders)
            {
                string folder = Path.Combine(path, studyInstanceUID, seriesInstanceUID);
                string file   = Path.Combine(folder, sopIntanceUID + ".dcm");

                if(File.Exists(file))
                {
                    File.Delete(file);

                    string frameDir = Path.Combine(folder, sopIntanceUID);

                    if (Directory.Exists(frameDir))
                    {
                        Directory.Delete(frameDir, true);
                    }

                    DeleteNoneItemFolder(folder);

                    string studyFolder = Path.Combine(path, studyInstanceUID);
                    DeleteNoneItemFolder(studyFolder);
                }
            }

            return true;
        }

        /// <summary>
        /// 폴더 내부에 폴더와 파일이 존재하지 않으면, 폴더 삭제(Series 폴더가 리포트 무늬 이미지만 제거 할 때 빈 폴더가 남는 것을 방지)
        /// </summary>
        /// <param name="folder">폴더 경로</param>
        private void DeleteNoneItemFolder(string folder)
        {
            // Callers run this only after finding a file inside the folder, so it exists.
            // GetDirectories would throw DirectoryNotFoundException otherwise.
            string[] dirs = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
            if (dirs == null || dirs.Length == 0)
            {
                string[] files = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly);
                if (files == null || files.Length == 0)
                {
                    Directory.Delete(folder);
                }
            }
        }

        /// <summary>
        /// Copies a report image to Report/study/series under every backup root. A failure at one
        /// root is recorded and logged, and the loop goes on so the other roots still get the
        /// image. Afterwards all failures are thrown together as one BackupErrorException. True
        /// means every root succeeded or none is configured.
        /// </summary>
        public bool CopyBackupFoldersReport(string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, int imageNo, int frameNo, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);

            if (!File.Exists(sourceFile))
                throw new System.IO.FileNotFoundException("sourceFile");

            if (BackupFolders == null || BackupFolders.Length == 0)
                return true;

            List<Exception> exceptions = new List<Exception>();
            foreach (string path in BackupFolders)
            {
                try
                {

                    string folder = Path.Combine(GetReportFolder(path),studyInstanceUID, seriesInstanceUID);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    string destFile = Path.Combine(folder, GetReportFile(sopIntanceUID,imageNo, frameNo));
                    File.Copy(sourceFile, destFile, true);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    // The log goes under the main folder's Report tree. The backup's Report path
                    // is built with Path.Combine rather than GetReportFolder, so it is named but
                    // not created.
                    SaveBackupErrorFileReport(DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "Z", Path.Combine(path, "Report"), sourceFile, studyInstanceUID, seriesInstanceUID, sopIntanceUID, imageNo, frameNo);
                }
            }

            if (exceptions.Count > 0)
                throw new BackupErrorException(exceptions.ToArray());


            return true;
        }
        /// <summary>
        /// Backup counterpart of CopyMainFolder, using the same .dcm and numbered-frame layout
        /// under each root. A copy that returns false becomes an exception so it joins the per-root
        /// failure list. Failures are logged and thrown together once every root has been tried.
        /// </summary>
        public bool CopyBackupFolders(string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, string[] frames, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            CheckUIDs(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
            if (string.IsNullOrEmpty(studyInstanceUID))
                throw new ArgumentNullException(studyInstanceUID);

            if (string.IsNullOrEmpty(seriesInstanceUID))
                throw new ArgumentNullException(seriesInstanceUID);

            if (string.IsNullOrEmpty(sopIntanceUID))
                throw new ArgumentNullException(sopIntanceUID);

            if (!File.Exists(sourceFile))
                throw new System.IO.FileNotFoundException("sourceFile");

            if(BackupFolders == null || BackupFolders.Length == 0)
                return true;


            List<Exception> exceptions = new List<Exception>();
            foreach (string path in BackupFolders)
            {
                try
                {
                    
                    string folder = Path.Combine(path, studyInstanceUID, seriesInstanceUID);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    string destFile = Path.Combine(folder, sopIntanceUID + ".dcm");
                    if (!Copy(sourceFile, destFile))
                        throw new Exception("Failed to copy file.");

                    // Frames are written only when more than one is given, matching the layout
                    // CopyMainFolder uses.
                    if (frames != null && frames.Length > 1)
                    {
                        folder = Path.Combine(folder, sopIntanceUID);

                        if (!Directory.Exists(folder))
                            Directory.CreateDirectory(folder);

                        for (int n = 0; n < frames.Length; n++)
                        {
                            destFile = Path.Combine(folder, (n + 1).ToString());
                            if (!Copy(frames[n], destFile))
                                throw new Exception("Failed to copy file.");
                        }

                        int idx = 0;
                        foreach (string s in frames)
                        {
                            idx++;
                            destFile = Path.Combine(folder, idx.ToString());
                            if (!Copy(s, destFile))
                                throw new Exception("Failed to copy file.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    // If writing the error log throws, that exception leaves the catch and ends
                    // the loop without a BackupErrorException.
                    SaveBackupErrorFile(DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "Z", path, sourceFile, studyInstanceUID, seriesInstanceUID, sopIntanceUID);
                }
            }

            if (exceptions.Count > 0)
                throw new BackupErrorException(exceptions.ToArray());


            return true;
        }

        /// <summary>
        /// Writes a three-line .err file under MainFolder/Report/BackupErrors naming the backup
        /// root, the main copy's path and the source file. With sop "1.2", image 3 and frame 0 the
        /// name is "Save-&lt;stamp&gt;-Report-3_1.2_0.jpg.err", where the stamp is fourteen UTC
        /// digits plus Z. AppendAllText creates the file, and a second failure in the same second
        /// appends to it.
        /// </summary>
        private void SaveBackupErrorFileReport(string  dateTime,string backupFolder, string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, int imageNo, int frameNo)
        {
            string folder = Path.Combine(GetReportFolder(MainFolder), "BackupErrors");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            string file = "Save-" + dateTime + "-Report-" + GetReportFile(sopIntanceUID, imageNo,frameNo)  + ".err";

            string fileName = Path.Combine(folder, file);

            File.AppendAllText(fileName, "BackupFolder=" + backupFolder + System.Environment.NewLine);

            string mainFile = Path.Combine(GetReportFolder(MainFolder), studyInstanceUID, seriesInstanceUID, GetReportFile(sopIntanceUID, imageNo, frameNo));

            File.AppendAllText(fileName, "MainFile=" + mainFile + System.Environment.NewLine);
            File.AppendAllText(fileName, "TempFile=" + sourceFile + System.Environment.NewLine);
        }
        /// <summary>
        /// Same record for instance files, kept in MainFolder/BackupErrors as
        /// "Save-&lt;stamp&gt;-&lt;sop&gt;.err". Its MainFile line points to the .dcm in the main
        /// folder.
        /// </summary>
        private void SaveBackupErrorFile( string dateTime, string backupFolder, string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID)
        {
            string folder = Path.Combine(MainFolder, "BackupErrors");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            string file = "Save-"+dateTime + "-" + sopIntanceUID + ".err";
            
            string fileName = Path.Combine(folder, file);

            File.AppendAllText(fileName, "BackupFolder=" + backupFolder + System.Environment.NewLine);

            string mainFile = Path.Combine(MainFolder, studyInstanceUID, seriesInstanceUID, sopIntanceUID + ".dcm");

            File.AppendAllText(fileName, "MainFile=" + mainFile + System.Environment.NewLine);
            File.AppendAllText(fileName, "TempFile=" + sourceFile + System.Environment.NewLine);
        }
    }
}
