/*
 * Exposes an open FTUSB device as a forward-only Stream. Seeking, length and position throw
 * NotSupportedException. Read passes one driver read through to the caller's buffer at the given
 * offset. Write keeps calling the driver until every byte is accepted, and fails if a call accepts
 * nothing.
 */
using System;
using System.IO;

namespace Gardezo.FtdiSharp
{
    public class FTDIStream : Stream
    {
        public FTUSB FTUSB { get; private set; }

        public FTDIStream(FTUSB ftusb)
        {
            FTUSB = ftusb;
        }

        /// <summary>
        /// Reading and writing are reported as possible only while the device is open. Read and
        /// Write throw ObjectDisposedException when it is not.
        /// </summary>
        public override bool CanRead => FTUSB.IsOpen();

        public override bool CanSeek => false;

        public override bool CanWrite => FTUSB.IsOpen();

        public override long Length => throw new NotSupportedException();

        public override long Position
        { 
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Does nothing, since Write hands the bytes straight to the device.
        /// </summary>
        public override void Flush()
        {

        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!FTUSB.IsOpen())
                throw new ObjectDisposedException("FTDIStream");

            if (buffer == null)
                throw new ArgumentNullException();
            // Example: a 10-byte buffer with offset 8 and count 4 gives 12 > 10, which throws.
            // Negative arguments are not checked here.
            if ((offset + count) > buffer.Length)
                throw new ArgumentOutOfRangeException();

            // The bytes are read into a temporary buffer because FTUSB.Read takes no offset. The
            // result can be smaller than count, and only the bytes actually read are copied.
            byte[] tempbuffer = new byte[count];
            uint bytesRead = 0;
            FTUSB.Read(tempbuffer, (uint)count, ref bytesRead);

            Array.Copy(tempbuffer, 0, buffer, offset, bytesRead);

            return (int)bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!FTUSB.IsOpen())
                throw new ObjectDisposedException("FTDIStream");

            if (buffer == null)
                throw new ArgumentNullException();
            if ((offset + count) > buffer.Length)
                throw new ArgumentOutOfRangeException();

            uint bytesWritten = 0;
            int totalWritten = 0;
            // Each pass advances offset by the number of bytes the device accepted. Example: count
            // 10, offset 0, and a first write of 6 leave offset at 6. The next pass takes the copy
            // branch and sends the remaining 4 bytes.
            while (totalWritten < count)
            {
                if (offset != 0)
                {
                    var tempData = new byte[count - totalWritten];
                    Array.Copy(buffer, offset, tempData, 0,  count - totalWritten);
                    // A nonzero offset copies the bytes still unwritten, starting at offset, and
                    // sends them.
                    FTUSB.Write(tempData, (uint)(count - totalWritten), ref bytesWritten);
                }
                else
                {
                    FTUSB.Write(buffer, (uint)(count - totalWritten), ref bytesWritten);
                }
                // Stops the loop from spinning forever when the device accepts nothing.
                if (bytesWritten == 0)
                    throw new IOException("No bytes were written to the device.");
                totalWritten += (int)bytesWritten;
                offset += (int)bytesWritten;
            }
        }
    }   
}
