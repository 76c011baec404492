using System;
using System.Collections.Generic;
using System.IO;

namespace Gardezo.Platform.Resources
{
    /// <summary>
    /// Provides access to resources as files under a directory.
    /// </summary>
    public class FileResourceProvider : IResourceProvider
    {
        /// <summary>
        /// Storage root path.
        /// </summary>
        private string m_root;


        /// <summary>
        /// Instantiate a new instance.
        /// </summary>
        /// <param name="root">Storage root directory.</param>
        public FileResourceProvider(string root)
        {
            // Trailing separators are removed so that the Substring below cuts exactly one
            // separator after the root.
            m_root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }


        /// <summary>
        /// Returns true if the given directory exists.
        /// </summary>
        public bool DirectoryExists(string directory)
        {
            return Directory.Exists(Path.Combine(m_root, directory));
        }

        /// <summary>
        /// Returns true if the given file exists.
        /// </summary>
        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(m_root, file));
        }

        /// <summary>
        /// Returns the files contained in the directory.
        /// </summary>
        public IEnumerable<string> GetFiles(string directory)
        {
            // Scan directory
            var fl = new List<string>();
            // Returned paths are relative to the root, e.g. root "/r" and "/r/a/b.txt" give
            // "a/b.txt".
            foreach (var f in Directory.GetFiles(Path.Combine(m_root, directory)))
                fl.Add(f.Substring(m_root.Length + 1));
            return fl;
        }

        /// <summary>
        /// Returns the directories contained in the directory.
        /// </summary>
        public IEnumerable<string> GetDirectories(string directory)
        {
            // Scan directory
            var dl = new List<string>();
            foreach (var d in Directory.GetDirectories(Path.Combine(m_root, directory)))
                dl.Add(d.Substring(m_root.Length + 1));
            return dl;
        }

        /// <summary>
        /// Open and return a readable stream.
        /// </summary>
        public Stream GetStream(string file, FileMode mode, FileAccess access)
        {
            // Mode and access pass straight through, so this provider can also create or write
            // files.
            return new FileStream(Path.Combine(m_root, file), mode, access);
        }
    }
}
