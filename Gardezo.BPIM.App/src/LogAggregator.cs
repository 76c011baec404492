/*
 * Gathers diagnostic files into one ZIP archive. The main server log, the system configuration,
 * every state file, per-instrument logs, and recent exception logs are first copied into a
 * time-stamped staging folder under the log folder. That folder is then compressed into a ZIP
 * beside the logs and deleted. Each copy is wrapped separately, and failures are only written to
 * the console, so a missing or locked file never stops the rest of the collection. The single
 * timestamp taken at the start names both the staging folder and the archive and sets the cutoff
 * for exception logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Gardezo.BPIM
{
    public class LogAggregator
    {
        /// <summary>
        /// Copies the current defined log, state, and system config files to a new folder and compresses that folder. 
        /// This allows users to send us all the info we need without it being 10 files.
        /// </summary>
        /// <param name="appDataFolder">PIM Server AppData Folder (Roaming)</param>
        /// <param name="logFolder">Folder of the log file</param>
        /// <param name="instruments">List of instruments to try to capture the log files for</param>
        /// <returns>Full path of the ZIP result</returns>
        public static string CollectLogFiles(string appDataFolder, string logFolder, List<string> instruments)
        {
            // Captured once so that the staging folder, the ZIP name and the one-hour exception
            // window all use the same moment.
            DateTime currentTime = DateTime.Now;

            // For example, a call at 14:30:05 on 2 March stages files in
            // logFolder\Temp\<year>-03-02_143005.
            string outputPath = Path.Combine(logFolder, @"Temp", currentTime.ToString(@"yyyy-MM-dd_HHmmss"));
            // CreateDirectory also creates the intermediate Temp folder. It does not fail if the
            // folder already exists.
            Directory.CreateDirectory(outputPath);

            // Copy PIM Server Log
            try
            {
                if (File.Exists(Path.Combine(logFolder, "PimServerLog.txt")))
                {
                    // File.Copy is called without overwrite. A target that already exists throws,
                    // and that exception is caught and logged below.
                    File.Copy(Path.Combine(logFolder, @"PimServerLog.txt"), Path.Combine(outputPath, @"PimServerLog.txt"));
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(string.Format("Error copying PimServerLog.txt to temp directory. {0}", exception.ToString()));
            }

            // Copy SystemConfiguration
            try
            {
                if (File.Exists(Path.Combine(appDataFolder, "SystemConfiguration.xml")))
                {
                    File.Copy(Path.Combine(appDataFolder, @"SystemConfiguration.xml"), Path.Combine(outputPath, @"SystemConfiguration.xml"));
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(string.Format("Error copying SystemConfiguration.xml to temp directory. {0}", exception.ToString()));
            }

            // Copy State Files
            if (Directory.Exists(Path.Combine(appDataFolder, @"State")))
            {
                var stateDirectory = new DirectoryInfo(Path.Combine(appDataFolder, @"State"));
                foreach (var file in stateDirectory.GetFiles())
                {
                    try
                    {
                        // State files get a "State_" prefix so they cannot collide with other
                        // names in the flat staging folder.
                        file.CopyTo(Path.Combine(outputPath, string.Format("State_{0}", file.Name)));
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(string.Format("Error copying state file ({0}) to temp directory. {1}", file.Name, exception.ToString()));
                    }
                }
            }

            // Copy all log files and DLogs of the given instruments
            foreach (var instrument in instruments)
            {
                // Each instrument has its own folder at logFolder\Transceiver\<instrument>.
                var instrumentFolder = Path.Combine(logFolder, "Transceiver", instrument);

                if (Directory.Exists(instrumentFolder))
                {
                    // Copy Instrument Log
                    var instrumentLogName = string.Format("{0}_Core.txt", instrument);
                    var instrumentDLogName = string.Format("{0}_DLog.db", instrument);
                    var instrumentAISGName = string.Format("{0}_AISG.txt", instrument);

                    try
                    {
                        // The core log, the DLog and the AISG log keep their instrument-prefixed
                        // names when copied, because they already carry that prefix.
                        if (File.Exists(Path.Combine(instrumentFolder, instrumentLogName)))
                        {
                            File.Copy(Path.Combine(instrumentFolder, instrumentLogName), Path.Combine(outputPath, instrumentLogName));
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(string.Format("Error copying {0} to temp directory. {1}", instrumentLogName, exception.ToString()));
                    }

                    // Copy Instrument DLog
                    try
                    {
                        if (File.Exists(Path.Combine(instrumentFolder, instrumentDLogName)))
                        {
                            File.Copy(Path.Combine(instrumentFolder, instrumentDLogName), Path.Combine(outputPath, instrumentDLogName));
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(string.Format("Error copying {0} to temp directory. {1}", instrumentDLogName, exception.ToString()));
                    }

                    // Copy instrument AISG
                    try
                    {
                        if (File.Exists(Path.Combine(instrumentFolder, instrumentAISGName)))
                        {
                            File.Copy(Path.Combine(instrumentFolder, instrumentAISGName), Path.Combine(outputPath, instrumentAISGName));
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(string.Format("Error copying {0} to temp directory. {1}", instrumentAISGName, exception.ToString()));
                    }

                    // Copy Instrument PIMSweepLog file
                    try
                    {
                        if (File.Exists(Path.Combine(instrumentFolder, "PIMSweepLog.txt")))
                        {
                            // The sweep logs share the same file name in every instrument folder.
                            // They are renamed with the instrument prefix so files from different
                            // instruments do not overwrite or collide with each other.
                            File.Copy(Path.Combine(instrumentFolder, "PIMSweepLog.txt"), Path.Combine(outputPath, string.Format("{0}_PIMSweepLog.txt", instrument)));
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(string.Format("Error copying {0} PIMSweepLog to temp directory. {1}", instrument, exception.ToString()));
                    }

                    // Copy Instrument RLSweepLog file
                    try
                    {
                        if (File.Exists(Path.Combine(instrumentFolder, "RLSweepLog.txt")))
                        {
                            File.Copy(Path.Combine(instrumentFolder, "RLSweepLog.txt"), Path.Combine(outputPath, string.Format("{0}_RLSweepLog.txt", instrument)));
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(string.Format("Error copying {0} RLSweepLog to temp directory. {1}", instrument, exception.ToString()));
                    }
                }
            }

            // Copy exception logs within the time range 1 hour before the error report
            if (Directory.Exists(Path.Combine(logFolder, @"Exceptions")))
            {
                var exceptionDirectory = new DirectoryInfo(Path.Combine(logFolder, @"Exceptions"));
                foreach (var file in exceptionDirectory.GetFiles())
                {
                    // Only files created less than one hour before currentTime are included. At
                    // 14:30, a file created at 13:45 is copied, while one created at 13:15 is not,
                    // because 14:15 is not later than 14:30.
                    if (file.CreationTime.AddHours(1) > currentTime)
                    {
                        try
                        {
                            // Exception files keep their own names, since they come from a single
                            // folder.
                            file.CopyTo(Path.Combine(outputPath, file.Name));
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(string.Format("Error copying exception log ({0}) to temp directory. {1}", file.Name, exception.ToString()));
                        }
                    }
                }
            }

            // The archive sits directly in logFolder, not in Temp, and uses the same timestamp as
            // the staging folder.
            var zipTarget = Path.Combine(logFolder, string.Format(@"PimServerLog-{0}.zip", currentTime.ToString(@"yyyy-MM-dd_HHmmss")));
            try
            {
                // With includeBaseDirectory set to false, the staged files sit at the archive's
                // root rather than inside a folder. The call throws if an archive with this name
                // already exists, and that exception is caught and logged here.
                ZipFile.CreateFromDirectory(outputPath, zipTarget, CompressionLevel.Optimal, false);
            }
            catch (Exception exception)
            {
                Console.WriteLine(string.Format("Error creating debug log zip file. {0}", exception.ToString()));
            }

            try
            {
                // Preventively mark each file as Normal to make sure that it can be deleted. In case System.IO.FileAttributes.Temporary is set,
                // see issue #369.  Since .NET 3.5 SP1, setting File.Attributes won't remove the Temporary flag (but FileInfo.Attributes will).
                foreach (string filePath in Directory.GetFiles(outputPath))
                {
                    // Going through FileInfo clears every attribute, including Temporary, before
                    // each file is removed.
                    FileInfo info = new FileInfo(filePath);
                    info.Attributes = System.IO.FileAttributes.Normal;
                    info.Delete();
                }
                // The recursive delete removes the staging folder itself. If any step throws, the
                // rest of the cleanup is abandoned and the folder may be left behind.
                Directory.Delete(outputPath, true);
            }
            catch (Exception exception)
            {
                Console.WriteLine(string.Format("Error deleting temp log folder ({0}). {1}", outputPath, exception.ToString()));
            }

            // The path is returned whether or not the archive was actually written.
            return zipTarget;
        }
    }
}
