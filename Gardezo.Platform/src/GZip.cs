/*
 * Compresses one file into another in gzip format, reading 32 KiB at a time. CompressProgress is
 * raised with the whole-number percentage read so far whenever that number changes, and with 100
 * once the source is exhausted.
 */
namespace Gardezo.Platform;

using System.IO;
using System.IO.Compression;

public class GZip
{
    public delegate void CompressProgressEventHandler(int progressPercentage);
    public event CompressProgressEventHandler CompressProgress;

    public void Compress(string srcFilename, string destFilename)
    {
        FileStream sourceFile = new FileStream(srcFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
        GZipStream destFile = new GZipStream(new FileStream(destFilename, FileMode.Create, FileAccess.Write, FileShare.None), CompressionMode.Compress);
        byte[] buffer = new byte[32768];
        int prior = 0;
        while (true)
        {
            int bytesRead = sourceFile.Read(buffer, 0, buffer.Length);
            if (bytesRead <= 0)
            {
                this.RaiseCompressProgressEvent(100);
                break;
            }

            destFile.Write(buffer, 0, bytesRead);

            // The percentage is based on source bytes read, not compressed output; 50,000 of
            // 200,000 bytes gives 25. An empty source ends on the first read, so Length is never
            // used as a divisor and only 100 is raised.
            int progressPercentage = (int)(sourceFile.Position * 100 / sourceFile.Length);
            if (prior != progressPercentage)
            {
                prior = progressPercentage;
                RaiseCompressProgressEvent(prior);
            }
        }

        sourceFile.Close();
        // Closing the GZipStream writes the remaining compressed data and closes the FileStream it
        // wraps; the 100 event is raised before this happens.
        destFile.Close();
    }

    private void RaiseCompressProgressEvent(int progressPercentage)
    {
        // With no subscribers, raising the event does nothing.
        if (CompressProgress != null)
        {
            CompressProgress(progressPercentage);
        }
    }
}
