/*
 * Gathers server, configuration, state, per-instrument, per-group and recent exception logs into
 * one timestamped zip for debugging. CollectLogFiles copies everything into a fresh folder under
 * logFolder/Temp, zips that folder into logFolder, then deletes the temp folder and returns the
 * zip path. Each copy sits in its own try block, so a missing or locked file is reported on the
 * console and skipped rather than aborting the whole collection. Only missing input folders, a
 * failure to create the temp folder or a failed zip make it return null. The zips it leaves in
 * logFolder are the ones LogFileManager.RemoveOldLogs later prunes by size.
 */
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Gardezo.BpimBackEnd
{
	public class LogAggregator
	{
        /// <summary>
        /// instruments and instrumentGroups must not be null, since both are iterated outside any
        /// try block; each name is used directly as a subfolder name and as a file name prefix.
        /// </summary>
        public static string CollectLogFiles(string appDataFolder, string logFolder, List<string> instruments, List<string> instrumentGroups)
        {
            if (!Directory.Exists(appDataFolder) || !Directory.Exists(logFolder))
            {
                return null;
            }

            // Captured once so the temp folder name, the zip name and the one-hour exception
            // window all use the same instant.
            DateTime now = DateTime.Now;
            string tempDir = null;
            string zipFileName = null;

            try
            {
                // The per-second local timestamp keeps collections from different runs in separate
                // temp folders.
                tempDir = Path.Combine(logFolder, "Temp", now.ToString("yyyy-MM-dd_HHmmss"));
                Directory.CreateDirectory(tempDir);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to create temp log folder. {e}");
                return null;
            }

            //copy these files : pimserver log, system configuration
            try
            {
                if (File.Exists(Path.Combine(logFolder, "PimServerLog.txt")))
                {
                    File.Copy(Path.Combine(logFolder, "PimServerLog.txt"), Path.Combine(tempDir, "PimServerLog.txt"));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error copying PimServerLog.txt to temp directory. {e}");
            }

            try
            {
                if (File.Exists(Path.Combine(appDataFolder, "SystemConfiguration.xml")))
                {
                    File.Copy(Path.Combine(appDataFolder, "SystemConfiguration.xml"), Path.Combine(tempDir, "SystemConfiguration.xml"));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error copying SystemConfiguration.xml to temp directory. {e}");
            }
            // State files get a State_ prefix to mark where they came from and keep them apart
            // from the other files in the flat temp folder.
            if (Directory.Exists(Path.Combine(appDataFolder, "State")))
            {
                var stateFolder = new DirectoryInfo(Path.Combine(appDataFolder, "State"));
                foreach (FileInfo file in stateFolder.GetFiles())
                {
                    try
                    {
                        // CopyTo without overwrite throws if the target already exists; the catch
                        // logs it and moves on to the next file.
                        file.CopyTo(Path.Combine(tempDir, "State_" + file.Name));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Error copying state file ({file.Name}) to temp directory. {e}");
                    }
                }
            }

            foreach (var instrumentName in instruments)
            {
                // Instruments without a log folder under Transceiver are skipped without any
                // message.
                string transceiverLogFolder = Path.Combine(logFolder, "Transceiver", instrumentName);
                if (!Directory.Exists(transceiverLogFolder)) continue;
                
                string coreLogFile = instrumentName + "_Core.txt";            //e.g. Gardezo_Demo2_P504X(400MHz)_Core.txt
                string dataLogFileName = instrumentName + "_DLog";            //e.g. Gardezo_Demo2_P504X(400MHz)_DLog.db
                string aisgLogFile= instrumentName + "_AISG.txt";             //e.g. Gardezo_Demo2_P504X(400MHz)_AISG.txt

                try
                {
                    if (File.Exists(Path.Combine(transceiverLogFolder, coreLogFile)))
                    {
                        File.Copy(Path.Combine(transceiverLogFolder, coreLogFile), Path.Combine(tempDir, coreLogFile));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error copying {coreLogFile} to temp directory. {e}");
                }

                try
                {
                    // The data log name can carry a suffix before .db, so it is found by pattern;
                    // only the first entry GetFiles returns is copied, so of X_DLog1.db and
                    // X_DLog2.db just one ends up in the zip.
                    string[] files = Directory.GetFiles(transceiverLogFolder, dataLogFileName + "*.db");
                    if (files.Length > 0)
                    {
                        File.Copy(files[0], Path.Combine(tempDir, Path.GetFileName(files[0])));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error copying {dataLogFileName} to temp directory. {e}");
                }

                try
                {
                    if (File.Exists(Path.Combine(transceiverLogFolder, aisgLogFile)))
                    {
                        File.Copy(Path.Combine(transceiverLogFolder, aisgLogFile), Path.Combine(tempDir, aisgLogFile));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error copying {aisgLogFile} to temp directory. {e}");
                }

                try
                {
                    // The sweep logs have the same name in every instrument folder, so each copy
                    // is prefixed with the instrument name to keep one per instrument in the flat
                    // temp folder.
                    if (File.Exists(Path.Combine(transceiverLogFolder, "PIMSweepLog.txt")))
                    {
                        File.Copy(Path.Combine(transceiverLogFolder, "PIMSweepLog.txt"), Path.Combine(tempDir, instrumentName + "_PIMSweepLog.txt"));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error copying {instrumentName} PIMSweepLog to temp directory. {e}");
                }

                try
                {
                    if (File.Exists(Path.Combine(transceiverLogFolder, "RLSweepLog.txt")))
                    {
                        File.Copy(Path.Combine(transceiverLogFolder, "RLSweepLog.txt"), Path.Combine(tempDir, instrumentName + "_RLSweepLog.txt"));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error copying {instrumentName} RLSweepLog to temp directory. {e}");
                }

            }


            foreach(var instrumentGroupName in instrumentGroups)
            {
                // Groups have only a core log, looked up under Groups/<group name>.
                string instrumentGroupLogFolder = Path.Combine(logFolder, "Groups", instrumentGroupName);
                if (!Directory.Exists(instrumentGroupLogFolder)) continue;

                string coreLogFile = instrumentGroupName + "_Core.txt";

                try
                {
                    if (File.Exists(Path.Combine(instrumentGroupLogFolder, coreLogFile)))
                    {
                        File.Copy(Path.Combine(instrumentGroupLogFolder, coreLogFile), Path.Combine(tempDir, coreLogFile));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error copying {coreLogFile} to temp directory. {e}");
                }
            }

            //Copy error log files created within the last hour

            if (Directory.Exists(Path.Combine(logFolder, "Exceptions")))
            {
                try
                {
                    // The outer try covers listing the folder; each copy has its own try so one
                    // failed copy does not stop the rest.
                    var errorFiles = new DirectoryInfo(Path.Combine(logFolder, "Exceptions"));
                    foreach (FileInfo file in errorFiles.GetFiles())
                    {
                        // Example: with now at 14:30, a file created at 13:45 gives 14:45, which
                        // is later than now, so it is copied; one created at 13:15 gives 14:15 and
                        // is skipped.
                        if (file.CreationTime.AddHours(1) > now)
                        {
                            try
                            {
                                file.CopyTo(Path.Combine(tempDir, file.Name));
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine($"Error copying exception log ({file.Name}) to temp directory. {e}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error reading exception files. {0}", e.ToString());
                }
            }

            //Create Zip file
            try
            {
                // The zip is written to logFolder itself, outside the folder being archived, and
                // shares the temp folder's timestamp.
                zipFileName = Path.Combine(logFolder, $"PimServerLog-{now:yyyy-MM-dd_HHmmss}.zip");
                // Passing false puts the log files at the zip's root instead of under the
                // timestamp folder name; a failure here returns null because no archive exists to
                // report.
                ZipFile.CreateFromDirectory(tempDir, zipFileName, CompressionLevel.Optimal, false); //whether to include the base directory
            }
            catch (Exception e)
            {
                Console.WriteLine("Error creating debug log zip file. " + e.ToString());
                return null;
            }


            //delete files in temp
            try
            {
                foreach (string file in Directory.GetFiles(tempDir))
                {
                    // Attributes are reset to Normal first so a file that was copied with the
                    // read-only attribute can still be deleted.
                    FileInfo fileInfo = new FileInfo(file) { Attributes = FileAttributes.Normal };
                    fileInfo.Delete();
                }

                // The recursive delete removes the now-empty timestamp folder; the Temp parent
                // folder stays.
                Directory.Delete(tempDir, true);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error deleting temp log folder ({tempDir}). {e}");
            }

            // A cleanup failure is only logged; the zip already exists, so its path is still
            // returned.
            return zipFileName;

        }
    }
}
