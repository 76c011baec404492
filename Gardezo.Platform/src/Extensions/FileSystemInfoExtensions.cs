/*
 * Deletes a file or a whole directory tree depth-first, resetting each entry's attributes to
 * Normal first so read-only entries do not block the delete.
 */
namespace Gardezo.Platform.Extensions;

public static class FileSystemInfoExtensions
{
    public static void DeleteReadOnlyRecursive(this FileSystemInfo fileSystemInfo)
    {
        // A reparse point, such as a symbolic link, is deleted as a single entry and its target's
        // contents are never walked.
        if (fileSystemInfo is DirectoryInfo directoryInfo && !fileSystemInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            foreach (var subFileSystemInfo in directoryInfo.GetFileSystemInfos())
                subFileSystemInfo.DeleteReadOnlyRecursive();
        }

        fileSystemInfo.Attributes = FileAttributes.Normal;
        fileSystemInfo.Refresh();
        fileSystemInfo.Delete();
    }
}
