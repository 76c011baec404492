/*
 * Comparer that orders FileInfo objects by one chosen attribute, ascending unless it is
 * constructed with descending set, which negates every result.
 */
namespace Gardezo.Platform;

using System.Collections.Generic;
using System.IO;

public class FileInfoComparer : IComparer<FileInfo>
{
    private CompareBy m_compareBy;
    private bool m_descending;

    public FileInfoComparer(CompareBy compareBy) : this(compareBy, false) { }
    public FileInfoComparer(CompareBy compareBy, bool descending)
    {
        m_compareBy = compareBy;
        m_descending = descending;
    }

    /// <summary>
    /// Names use string.Compare with the current culture. Times are compared in UTC, so the local
    /// time zone does not affect the order. A CompareBy value not listed in the switch makes every
    /// pair compare equal.
    /// </summary>
    public int Compare(FileInfo x, FileInfo y)
    {
        int result;
        switch (m_compareBy)
        {
            case CompareBy.Name:
                result = string.Compare(x.Name, y.Name);
                break;
            case CompareBy.Length:
                result = x.Length.CompareTo(y.Length);
                break;
            case CompareBy.CreationTime:
                result = System.DateTime.Compare(x.CreationTimeUtc, y.CreationTimeUtc);
                break;
            case CompareBy.ModifiedTime:
                result = System.DateTime.Compare(x.LastWriteTimeUtc, y.LastWriteTimeUtc);
                break;
            case CompareBy.AccessedTime:
                result = System.DateTime.Compare(x.LastAccessTimeUtc, y.LastAccessTimeUtc);
                break;
            default:
                result = 0;
                break;
        }
        return m_descending ? -result : result;
    }
}
