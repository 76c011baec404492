using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Gardezo.Platform.Resources
{
    /// <summary>
    /// Provides access to resources embedded as resources in the assembly.
    /// </summary>
    public class EmbeddedResourceProvider : IResourceProvider
    {
        /// <summary>
        /// Assembly to use for assembly resources.
        /// </summary>
        private Assembly m_assembly;

        /// <summary>
        /// Resource root for resource retrieval.
        /// </summary>
        private string m_root;

        /// <summary>
        /// Cached file list.
        /// </summary>
        private List<string> m_files;


        /// <summary>
        /// Instantiate a new instance.
        /// </summary>
        public EmbeddedResourceProvider(Assembly assembly, string root)
        {
            // Resource names are dotted, so they are mapped back to path form once here, and all
            // later queries search this list.
            m_assembly = assembly;
            m_root = root;
            m_files = new List<string>();

            // Load file list
            foreach (var resourceName in m_assembly.GetManifestResourceNames())
            {
                // Verify resource root (security)
                if (resourceName.StartsWith(m_root))
                {
                    // Convert resource name back to filename
                    int i = resourceName.LastIndexOf('.');
                    // The last dot is taken as the extension dot. A name with no dot past the root
                    // and its separator is skipped.
                    if (i > m_root.Length)
                    {
                        // "Root.a.b.txt" becomes "a/b.txt" (using the platform separator). Dots
                        // inside directory names cannot be recovered.
                        var f = resourceName.Substring(m_root.Length + 1, i - (m_root.Length + 1)).Replace('.', Path.DirectorySeparatorChar) + resourceName.Substring(i);
                        m_files.Add(f);
                    }
                }
            }
        }


        /// <summary>
        /// Adds a trailing directory separator to the given directory.
        /// </summary>
        private string AppendDirectorySeparatorChar(string directory)
        {
            // An empty directory is left empty, so it matches every file as a prefix.
            if (directory.Length <= 0 || directory[^1] == Path.DirectorySeparatorChar)
                return directory;
            else
                return directory + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Ensure the specified name is a valid filename.
        /// </summary>
        private string VerifyResourceName(string name)
        {
            // Directory names in manifest resources use '_' where the path has '-', so only the
            // directory part is rewritten. The file name is kept.
            int i = name.LastIndexOf(Path.DirectorySeparatorChar);
            if (i <= 0)
                return name;
            return name.Substring(0, i).Replace('-', '_') + name.Substring(i);
        }


        /// <summary>
        /// Returns true if the given directory exists.
        /// </summary>
        public bool DirectoryExists(string directory)
        {
            directory = VerifyResourceName(AppendDirectorySeparatorChar(directory));
            foreach (var f in m_files)
                if (f.StartsWith(directory))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns true if the given file exists.
        /// </summary>
        public bool FileExists(string file)
        {
            return m_files.Contains(VerifyResourceName(file));
        }

        /// <summary>
        /// Returns the files contained in the directory.
        /// </summary>
        public IEnumerable<string> GetFiles(string directory)
        {
            directory = VerifyResourceName(AppendDirectorySeparatorChar(directory));
            // A file matches only when its last separator ends the directory prefix, so only
            // direct children are returned, not nested files.
            return m_files.FindAll(s =>
                s.LastIndexOf(Path.DirectorySeparatorChar) == directory.Length - 1 &&
                s.StartsWith(directory));
        }

        /// <summary>
        /// Returns the directories contained in the directory.
        /// </summary>
        public IEnumerable<string> GetDirectories(string directory)
        {
            directory = VerifyResourceName(AppendDirectorySeparatorChar(directory));
            var dl = new List<string>();
            foreach (var f in m_files)
                if (f.StartsWith(directory))
                {
                    // The search starts after the prefix, so the first separator found ends an
                    // immediate subdirectory. Files directly in the directory have none and are
                    // skipped.
                    int i = f.IndexOf(Path.DirectorySeparatorChar, directory.Length);
                    if (i > 0)
                    {
                        // Several files can share a subdirectory, so each path is added only once.
                        var dir = f.Substring(0, i);
                        if (!dl.Contains(dir))
                            dl.Add(dir);
                    }
                }
            return dl;
        }

        /// <summary>
        /// Open and return a readable stream.
        /// </summary>
        public Stream GetStream(string file, FileMode mode, FileAccess access)
        {
            // Select resource with our resource root
            file = VerifyResourceName(file).Replace(Path.DirectorySeparatorChar, '.');
            // Mode and access are ignored, and the stream is read-only. A missing resource gives
            // whatever GetManifestResourceStream returns.
            return m_assembly.GetManifestResourceStream(m_root + '.' + file);
        }
    }
}
