/*
 * Keeps the log folder within a size budget. The ZIP archives at the top of the folder and the
 * files in its Exceptions subfolder are each totalled in megabytes and checked against the same
 * limit, independently of each other. Whichever group is over the limit loses files oldest first
 * until its total falls to the limit or below.
 */
using System;
using System.IO;
using Mirotix.Platform;

namespace Gardezo.BPIM
{
    public class LogFileManager
    {
        /// <summary>
        /// The limit applies to each group on its own, so the two together can take up to twice
        /// folderSizeLimit_MB. Only the top level of each folder is examined.
        /// </summary>
        public static void RemoveOldLogs(string logFolder, double folderSizeLimit_MB)
        {
            if (!Directory.Exists(logFolder))
                return;

            // First, delete the Log File zips
            if (Directory.GetFiles(logFolder, @"*.zip").Length > 0)
            {
                double logFolderSize_MB = 0.0;
                var files = (new DirectoryInfo(logFolder)).GetFiles(@"*.zip");
                foreach (var file in files)
                {
                    // Bytes are converted to MiB by dividing by 1024 × 1024, so a file of
                    // 5,242,880 bytes counts as 5.0.
                    logFolderSize_MB += file.Length / (1024.0 * 1024.0);
                }
                Console.WriteLine("Log Folder size " + logFolderSize_MB);
                if (logFolderSize_MB > folderSizeLimit_MB)
                {
                    // Sort the fileInfos by create date. Oldest first (ascending)
                    Array.Sort(files, new FileInfoComparer(CompareBy.CreationTime));

                    // Deletion stops as soon as the running total is no longer above the limit.
                    // With a limit of 10 and zips of 4, 5 and 6 MB from oldest to newest (15 in
                    // total), the 4 MB file is deleted, leaving 11, then the 5 MB file, leaving 6.
                    // The newest file is kept.
                    for (int i = 0; i < files.Length && logFolderSize_MB > folderSizeLimit_MB; i++)
                    {
                        Console.WriteLine(@"Deleting " + files[i].Name);
                        logFolderSize_MB -= files[i].Length / (1024.0 * 1024.0);
                        // Delete is not wrapped in a try block, so a failure here ends the method
                        // and reaches the caller.
                        files[i].Delete();
                    }
                }
            }

            var exceptionFolder = Path.Combine(logFolder, @"Exceptions");
            // Without an Exceptions folder there is nothing more to trim, so the method returns
            // after handling the zips.
            if (!Directory.Exists(exceptionFolder))
                return;

            // Next, delete the Exception Files
            if (Directory.GetFiles(exceptionFolder, @"*.*").Length > 0)
            {
                double exceptionFolderSize_MB = 0.0;
                // Unlike the zip step, this takes every file in the Exceptions folder, whatever
                // its extension.
                var files = (new DirectoryInfo(exceptionFolder)).GetFiles();
                foreach (var file in files)
                {
                    exceptionFolderSize_MB += file.Length / (1024.0 * 1024.0);
                }
                Console.WriteLine("Exception Log Folder size " + exceptionFolderSize_MB);
                if (exceptionFolderSize_MB > folderSizeLimit_MB)
                {
                    // Sort the fileInfos by create date. Oldest first (ascending)
                    Array.Sort(files, new FileInfoComparer(CompareBy.CreationTime));

                    for (int i = 0; i < files.Length && exceptionFolderSize_MB > folderSizeLimit_MB; i++)
                    {
                        Console.WriteLine(@"Deleting " + files[i].Name);
                        exceptionFolderSize_MB -= files[i].Length / (1024.0 * 1024.0);
                        files[i].Delete();
                    }
                }
            }
        }
    }
}
