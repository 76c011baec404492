/*
 * Builds a throwaway log folder of one-megabyte files and runs LogFileManager.RemoveOldLogs on it
 * with a limit of 1.5. It then checks which files are left, both in the folder and in its
 * Exceptions subfolder, and deletes the folder whatever the outcome.
 */
using Gardezo.BpimBackEnd;

namespace BpimBackEnd.Tests;

public class LogFileManagerTests
{
    [Fact]
    public void Old_log_zips_are_removed_oldest_first_until_under_the_limit()
    {
        string logs = Path.Combine(Path.GetTempPath(), "bpim-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(logs, "Exceptions"));
        try
        {
            // 1 << 20 bytes is one megabyte, so the six files written below total six megabytes
            // before pruning.
            var oneMegabyte = new byte[1 << 20];
            foreach (var name in new[] { "a.zip", "b.zip", "c.zip" })
            {
                File.WriteAllBytes(Path.Combine(logs, name), oneMegabyte);
                // The pause gives a.zip, b.zip and c.zip distinct write times, so oldest first has
                // a clear order: a, then b, then c.
                Thread.Sleep(20);
            }
            File.WriteAllBytes(Path.Combine(logs, "PimServerLog.txt"), oneMegabyte);
            File.WriteAllBytes(Path.Combine(logs, "Exceptions", "e1.txt"), oneMegabyte);
            File.WriteAllBytes(Path.Combine(logs, "Exceptions", "e2.txt"), oneMegabyte);

            LogFileManager.RemoveOldLogs(logs, 1.5);

            // Only c.zip and the server log are left at the top: a.zip and b.zip are removed,
            // while the text log is kept whatever its size.
            Assert.Equal(["c.zip", "PimServerLog.txt"], Directory.GetFiles(logs).Select(Path.GetFileName).Order());
            Assert.Single(Directory.GetFiles(Path.Combine(logs, "Exceptions")));
        }
        finally
        {
            Directory.Delete(logs, true);
        }
    }
}
