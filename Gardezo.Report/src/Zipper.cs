/*
 * Packs a directory tree into an uncompressed zip and unpacks zip streams into a directory. The
 * file-path overloads open a FileStream, pass it to the stream overloads and close it afterwards.
 * Extraction resolves every entry through GetEntryPath, which rejects any entry whose full path
 * falls outside the target directory.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace Gardezo.Report {
    public static class Zipper {
        public static void CreateZip(string targetFile, string sourceDirectory) {
            using (FileStream fs = new FileStream(targetFile, FileMode.Create, FileAccess.Write)) {
                CreateZip(fs, sourceDirectory);
            }
        }

        public static void CreateZip(Stream stream, string sourceDirectory) {
            using (ZipOutputStream zipStream = new ZipOutputStream(stream)) {
                zipStream.SetLevel(0);  //no compression

                byte[] buffer = new byte[4096];
                foreach (string file in Directory.EnumerateFiles(sourceDirectory, "*.*", SearchOption.AllDirectories)) {
                    // The entry name is the file path minus the sourceDirectory prefix: source
                    // "C:\data" and file "C:\data\a\b.txt" give "\a\b.txt"; if sourceDirectory
                    // ends with a separator, the leading separator is dropped.
                    ZipEntry entry = new ZipEntry(file.Substring(sourceDirectory.Length));
                    // Stores the file's last-write time in local time on the entry.
                    entry.DateTime = File.GetLastWriteTime(file);

                    zipStream.PutNextEntry(entry);
                    using (FileStream fileStream = File.OpenRead(file)) {
                        int sourceBytes;
                        // The loop ends once Read returns 0; that final pass writes zero bytes.
                        do {
                            sourceBytes = fileStream.Read(buffer, 0, buffer.Length);
                            zipStream.Write(buffer, 0, sourceBytes);
                        }
                        while (sourceBytes > 0);
                    }
                }
            }
        }

        public static void ExtractZip(string sourceFile, string targetDirectory) {
            using (FileStream fs = new FileStream(sourceFile, FileMode.Open, FileAccess.Read)) {
                ExtractZip(fs, targetDirectory);
            }
        }

        public static void ExtractZip(Stream stream, string targetDirectory) {
            using (ZipInputStream zipStream = new ZipInputStream(stream)) {
                ZipEntry entry;
                while ((entry = zipStream.GetNextEntry()) != null) {
                    // Directories named in the entry are created before its file is written, so
                    // nested entries have a parent folder; entries with no file name part only
                    // create directories.
                    string directoryName = Path.GetDirectoryName(entry.Name);
                    if (!String.IsNullOrEmpty(directoryName)) {
                        Directory.CreateDirectory(GetEntryPath(targetDirectory, directoryName));
                    }

                    if (!String.IsNullOrEmpty(Path.GetFileName(entry.Name))) {
                        using (FileStream streamWriter = File.Create(GetEntryPath(targetDirectory, entry.Name))) {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            // Read returns 0 at the end of the current entry, not of the whole
                            // archive, so the outer loop moves on to the next entry.
                            while (true) {
                                size = zipStream.Read(data, 0, data.Length);
                                if (size > 0) {
                                    streamWriter.Write(data, 0, size);
                                }
                                else {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: target "out" resolves to "/home/x/out"; entry "a/b" gives "/home/x/out/a/b" and
        /// passes, while "../b" gives "/home/x/b", which lacks the "/home/x/out/" prefix, so
        /// InvalidDataException is thrown. An empty target uses the current directory.
        /// </summary>
        private static string GetEntryPath(string targetDirectory, string entryName) {
            string basePath = Path.GetFullPath(String.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            // The trailing separator keeps a sibling such as "/home/x/outer" from matching the
            // prefix "/home/x/out".
            string basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (fullPath != basePath && !fullPath.StartsWith(basePrefix, StringComparison.Ordinal)) {
                throw new InvalidDataException("Zip entry '" + entryName + "' lies outside the target directory.");
            }
            return fullPath;
        }
    }
}
