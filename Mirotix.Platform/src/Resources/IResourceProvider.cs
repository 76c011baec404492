/*
 * Abstraction over a file store: existence checks, file and directory listing, and stream opening.
 */
using System.Collections.Generic;
using System.IO;

namespace Mirotix.Platform.Resources
{
  public interface IResourceProvider
  {
    bool DirectoryExists(string directory);

    bool FileExists(string file);

    IEnumerable<string> GetFiles(string directory);

    IEnumerable<string> GetDirectories(string directory);

    /// <summary>
    /// With the default arguments this opens an existing file read-only.
    /// </summary>
    Stream GetStream(string file, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read);
  }
}
