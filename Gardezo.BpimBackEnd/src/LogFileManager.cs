/*
 * Keeps the log folder within a size budget by deleting old files. RemoveOldLogs sums the sizes of
 * the zip archives directly in logFolder, and when the total exceeds the limit deletes them in the
 * order FileInfoComparer gives for creation time until the total is at or below the limit. It then
 * runs the same pass, with the same limit, over every file in the Exceptions subfolder. Subfolders
 * and non-zip files in logFolder are neither counted nor deleted, and each pass catches its own
 * errors, so a failure in the first still lets the second run.
 */
using Gardezo.Platform;
using System;
using System.IO;

namespace Gardezo.BpimBackEnd
{
    public class LogFileManager
    {
        public static void RemoveOldLogs (string logFolder, double folderSizeLimit_MB)
        {
            if (!Directory.Exists(logFolder))
            {
                return;
            }

            //Delete based on folderSizeLimit
            try
            {
                if (Directory.GetFiles(logFolder, "*.zip").Length > 0)
                {
                    double folderSize = 0;
                    var folder = new DirectoryInfo(logFolder);
                    var files = folder.GetFiles("*.zip");

                    foreach (FileInfo file in files)
                    {
                        // Dividing by 1048576 (1024 × 1024) turns bytes into megabytes so the
                        // total compares directly with folderSizeLimit_MB.
                        folderSize += file.Length / 1048576.0;
                    }
                    
                    Console.WriteLine("Log Folder size " + folderSize.ToString());

                    if (folderSize > folderSizeLimit_MB)
                    {
                        Array.Sort(files, new FileInfoComparer(CompareBy.CreationTime));

                        // Example: a limit of 10 MB and zips of 4, 5 and 6 MB in sorted order give
                        // 15 MB; deleting the 4 MB file leaves 11 MB, deleting the 5 MB file
                        // leaves 6 MB, and the loop stops with the 6 MB file kept.
                        for (int i = 0; i < files.Length && folderSize > folderSizeLimit_MB; i++)
                        {
                            Console.WriteLine("Deleting " + files[i].Name);
                            folderSize -= files[i].Length / 1048576.0;
                            // If Delete throws, the catch ends this pass and the remaining files
                            // are left in place.
                            files[i].Delete();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Error deleting old log files. {0}", e.Message);
            }

            //Exception folder

            string exceptionFolder = Path.Combine(logFolder, "Exceptions");
            if (!Directory.Exists(exceptionFolder))
            {
                return;
            }

            try
            {
                if (Directory.GetFiles(exceptionFolder, "*.*").Length > 0)
                {
                    double folderSize = 0;
                    var folder = new DirectoryInfo(exceptionFolder);
                    // No pattern filter here, so every top-level file in Exceptions, of any type,
                    // counts toward the same limit as the zips.
                    var files = folder.GetFiles();

                    foreach (FileInfo file in files)
                    {
                        folderSize += file.Length / 1048576.0;
                    }
                    
                    Console.WriteLine("Exception Log Folder size " + folderSize.ToString());

                    if (folderSize > folderSizeLimit_MB)
                    {
                        Array.Sort(files, new FileInfoComparer(CompareBy.CreationTime));

                        for (int i = 0; i < files.Length && folderSize > folderSizeLimit_MB; i++)
                        {
                            Console.WriteLine("Deleting " + files[i].Name);
                            folderSize -= files[i].Length / 1048576.0;
                            files[i].Delete();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Error deleting old exception log files. {0}", e.Message);
            }
        }
    }
}
