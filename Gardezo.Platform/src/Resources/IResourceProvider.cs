/*
 * Lets callers check for, list and open files and directories by path.
 */
using System.Collections.Generic;
using System.IO;

namespace Gardezo.Platform.Resources;

public interface IResourceProvider
{
    bool DirectoryExists(string directory);
    bool FileExists(string file);

    IEnumerable<string> GetFiles(string directory);
    IEnumerable<string> GetDirectories(string directory);

	/// <summary>
	/// With the default arguments, GetStream opens an existing file for reading only.
	/// </summary>
	Stream GetStream(string file, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read);
}
