/*
 * Drives AISG 1.1 commands on one node. Each command method holds _CommandLock for its whole
 * exchange, writes the request and arms _ResponseID and _CommandEvent under _MessageLock, then
 * waits with a timeout for the receive thread. When a reply with the awaited ID arrives, or any
 * error arrives while a command is pending, the receive thread signals _CommandEvent and then
 * blocks inside _MessageLock on _MessageEvent. While it is blocked, the command thread reads the
 * reply fields through ReadByte, and its finally block then sets _MessageEvent so reception
 * continues. Software upload calls DownloadStart, then StoreDataStart and StoreDataBlockSegment
 * repeatedly, then DownloadEnd and ResetSoftware, in that order.
 */
using System;
using System.Threading;
using Gardezo.AisgLibrary.Internal.Scheduler;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Gardezo.AisgLibrary.Aisg11
{
[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
[SuppressMessage("Microsoft.Internationalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
public class AISG11Node : AISG11Protocol, IBaseNode, IScheduledCommunicationConsumer
{
    protected const int CMD_TIMEOUT = 1000; // ms
    protected const int CMD_LONGTIMEOUT = 240000; // ms, as AISG20Node: calibration and self test move the actuator

    /// <summary>
    /// Serializes whole commands so only one request can await a reply at a time; every command
    /// method takes it before _MessageLock.
    /// </summary>
    protected readonly object _CommandLock = new object();
    /// <summary>
    /// Guards _ResponseID while a request is written and armed; the receive thread also holds it
    /// while it waits on _MessageEvent after handing a reply over.
    /// </summary>
    protected readonly object _MessageLock = new object();
    /// <summary>
    /// Set by the receive thread when the awaited reply or an error arrives; each command resets it
    /// before waiting.
    /// </summary>
    protected ManualResetEvent _CommandEvent = new ManualResetEvent(true);
    /// <summary>
    /// Reset by the receive thread just before it blocks on it; each command's finally block sets
    /// it to release that thread.
    /// </summary>
    protected ManualResetEvent _MessageEvent = new ManualResetEvent(true);
    /// <summary>
    /// ID of the command awaiting a reply, or -1 when none is pending; the receive thread sets it
    /// back to -1 as soon as it matches.
    /// </summary>
    protected int _ResponseID = -1;
    /// <summary>
    /// Error text from the last OnErrorReceived, cleared at the start of every command and checked
    /// after the wait.
    /// </summary>
    protected string? _Error;

    protected AISGDeviceType _Type;

    public AISG11Node(AISGLog log, byte[] uniqueIdentifier, byte address)
       : this(log, uniqueIdentifier, AISGDeviceType.UNKNOWN, address)
    {
    }

    public AISG11Node(AISGLog log, byte[] uniqueIdentifier, AISGDeviceType type, byte address)
       : base(log, uniqueIdentifier, address)
    {
        _Type = type;
    }

    /// <summary>
    /// No device type is given here, so _Type keeps its default value.
    /// </summary>
    public AISG11Node(AISGLog log, string vendorCode, string serialNumber, byte address)
    : base(log, vendorCode, serialNumber, address)
    {
    }

    public AISGDeviceType DeviceType
    {
        get { return _Type; }
    }

    /// <summary>
    /// Runs on the receive thread. For the awaited ID it disarms the wait, wakes the command
    /// thread, then blocks while still holding _MessageLock until the command calls
    /// _MessageEvent.Set, so the reply stays available to ReadByte. Replies with any other ID are
    /// ignored.
    /// </summary>
    protected override void OnMessageReceived(byte id)
    {
        lock (_MessageLock)
        {
            if (id == _ResponseID)
            {
                _ResponseID = -1;
                // Reset before waking the command thread so the WaitOne below cannot pass on a
                // signal left over from the previous command.
                _MessageEvent.Reset();
                _CommandEvent.Set();
                _MessageEvent.WaitOne();
            }
        }
    }

    /// <summary>
    /// Records the error text, with the data in hex when present, then wakes a pending command the
    /// same way a matching reply does, so that command finds _Error after its wait and throws.
    /// </summary>
    protected override void OnErrorReceived(string error, byte[] data)
    {
        Console.WriteLine("AISGBase: OnErrorReceived");
        if (data != null)
        {
            _Error = error + ": data = " + AISGUtil.FormatDataAsHex(data);
        }
        else
        {
            _Error = error;
        }
        Console.WriteLine("    " + _Error);

        lock (_MessageLock)
        {
            // A pending command is woken whatever its ID; with none pending the text only stays in
            // _Error until the next command clears it.
            if (-1 != _ResponseID)
            {
                _ResponseID = -1;
                _MessageEvent.Reset();
                _CommandEvent.Set();
                _MessageEvent.WaitOne();
            }
        }
    }

    protected void ThrowExceptionIfErrorReceived()
    {
        if (_Error != null)
        {
            throw new AISGException(string.Format("Command failed: {0}", _Error));
        }
    }

    /// <summary>
    /// Only OK passes. On FAIL the next reply byte is read and shown as the failure code; any other
    /// value is reported as an invalid return code with its number.
    /// </summary>
    protected void ThrowExceptionIfBadReturnCode(byte returnCode)
    {
        if (returnCode == (int)AISG11ReturnCode.FAIL)
        {
            throw new AISGException(string.Format("Command failed: ReturnCode = {0}", ((AISG11ReturnCode)ReadByte()).ToString()));
        }
        if (returnCode != (int)AISG11ReturnCode.OK)
        {
            throw new AISGException(string.Format("Command failed: Invalid ReturnCode = {0}", returnCode));
        }
    }

    /// <summary>
    /// On a command timeout, releases a reply arriving now, then clears the awaited ID so a later
    /// reply does not block the receive thread while it holds _MessageLock. Returns the exception
    /// to throw.
    /// </summary>
    protected AISGException CommandTimeout()
    {
        while (!Monitor.TryEnter(_MessageLock, 10)) _MessageEvent.Set();
        // Reached only with _MessageLock held, so clearing the ID cannot race a reply that is
        // being matched.
        _ResponseID = -1;
        Monitor.Exit(_MessageLock);
        return new AISGException("Command timeout.");
    }

    /// <summary>
    /// Sends the reset command with no parameters and expects, within CMD_TIMEOUT, two header bytes
    /// that are read and discarded, then the return code.
    /// </summary>
    public void ResetSoftware()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISG11Command.Reset);
                WriteMessageEnd();

                // Armed while _MessageLock is still held, so the receive thread cannot match the
                // reply before the ID and the reset event are in place.
                _ResponseID = (byte)AISG11Command.Reset;
                _CommandEvent.Reset();
            }
            try
            {
                // On timeout, CommandTimeout releases and disarms the receive side before the
                // exception leaves; the finally block still sets _MessageEvent.
                if (false == _CommandEvent.WaitOne(CMD_TIMEOUT))
                {
                    throw CommandTimeout();
                }

                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                // Releases the receive thread even after an exception, because OnMessageReceived
                // and OnErrorReceived block until this is set.
                _MessageEvent.Set();
            }
        }
    }

    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
    public AISGInfo GetInfo()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISG11Command.GetInfo);
                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.GetInfo;
                _CommandEvent.Reset();
            }
            try
            {
                if (false == _CommandEvent.WaitOne(CMD_TIMEOUT))
                {
                    throw CommandTimeout();
                }

                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                ThrowExceptionIfBadReturnCode(ReadByte());

                string vendorCode = ReadString(ReadByte());
                string serialNumber = ReadString(ReadByte());
                string hwRevision = ReadString(ReadByte());
                string swRevision = ReadString(ReadByte());

                return new AISGInfo(vendorCode, serialNumber, hwRevision, swRevision);
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /// <summary>
    /// Returns exactly length bytes taken from the reply after the return code; a length of 0
    /// yields an empty array after a successful reply.
    /// </summary>
    public byte[] ReadUserData(ushort offSet, byte length)
    {
        byte[] data = new byte[length];

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // The offset goes out low byte first, followed by the length; for example, 0x0123
                // is sent as 0x23 then 0x01.
                byte offSetLsb = (byte)offSet;
                byte offSetMsb = (byte)(offSet >> 8);

                WriteMessageBegin((byte)AISG11Command.ReadUserData);

                WriteByte(offSetLsb);
                WriteByte(offSetMsb);
                WriteByte(length);

                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.ReadUserData;
                _CommandEvent.Reset();
            }

            try
            {
                if (false == _CommandEvent.WaitOne(CMD_TIMEOUT))
                {
                    throw CommandTimeout();
                }
                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                ThrowExceptionIfBadReturnCode(ReadByte());

                for (int i = 0; i < length; i++)
                {
                    data[i] = ReadByte();
                }

                return data;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /// <summary>
    /// Sends the first length bytes of userData after the offset and length. userData must hold at
    /// least that many bytes, or indexing throws while the request is being written.
    /// </summary>
    public void WriteUserData(ushort offSet, byte length, byte[] userData)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                byte offSetLsb = (byte)offSet;
                byte offSetMsb = (byte)(offSet >> 8);

                WriteMessageBegin((byte)AISG11Command.WriteUserData);

                WriteByte(offSetLsb);
                WriteByte(offSetMsb);
                WriteByte(length);
                for (int i = 0; i < length; i++)
                {
                    WriteByte(userData[i]);
                }

                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.WriteUserData;
                _CommandEvent.Reset();
            }

            try
            {
                if (false == _CommandEvent.WaitOne(CMD_TIMEOUT))
                {
                    throw CommandTimeout();
                }
                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /// <summary>
    /// Streams the file in 69-byte segments with 256 segments per block, so a block carries at most
    /// 17664 bytes. For example, a 20000-byte file gives block 0 announced as 17664 bytes with
    /// segments 0-255. Block 1 is then announced as 2336 bytes and gets 33 full segments plus a
    /// final 59-byte one, after which the download is ended and the node reset.
    /// </summary>
    public void UploadSoftwareFromFile(string filename)
    {
        int maxDataLength = 69;
        int maxBlockSize = maxDataLength * 256;

        using var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Counts down as segments are sent, so each new block is announced with the smaller of the
        // remaining bytes and the full block size.
        int bytesLeft = (int)(fileStream.Length);
        var buffer = new byte[maxDataLength];
        int readLength;

        ushort blockNumber = 0;
        byte segmentNumber = 0;

        DownloadStart();
        while ((readLength = fileStream.Read(buffer, 0, maxDataLength)) > 0)
        {
            // Segment 0 starts a block, so StoreDataStart runs before the first segment and again
            // after every 256th.
            if (segmentNumber == 0)
            {
                StoreDataStart(blockNumber, (ushort)Math.Min(bytesLeft, maxBlockSize));
            }

            StoreDataBlockSegment(segmentNumber, buffer, 0, readLength);

            // segmentNumber is a byte, so after 255 it is set back to 0 by hand and the block
            // number advances.
            if (segmentNumber < 255)
            {
                segmentNumber++;
            }
            else
            {
                segmentNumber = 0;
                blockNumber++;
            }
            bytesLeft -= readLength;
        }
        DownloadEnd();
        // Any failing step throws and skips the steps after it, including this reset.
        ResetSoftware();
    }

    // Some devices require a DownloadStart before a software reset,
    // so ForceReset sends the DownloadStart command and then resets
    // the node.
    public void ForceReset()
    {
        DownloadStart();
        ResetSoftware();
    }

    /// <summary>
    /// Sends the download start command with a single parameter byte of 1 and checks the usual
    /// reply within CMD_TIMEOUT.
    /// </summary>
    public void DownloadStart()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISG11Command.DownloadStart);
                WriteByte((byte)1);
                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.DownloadStart;
                _CommandEvent.Reset();
            }
            try
            {
                if (false == _CommandEvent.WaitOne(CMD_TIMEOUT))
                {
                    throw CommandTimeout();
                }

                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /// <summary>
    /// Announces a block by its number and byte length, each written with WriteUInt16.
    /// </summary>
    public void StoreDataStart(ushort blockNumber, ushort blockLength)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISG11Command.StoreDataStart);

                WriteUInt16(blockNumber);
                WriteUInt16(blockLength);

                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.StoreDataStart;
                _CommandEvent.Reset();
            }

            try
            {
                if (false == _CommandEvent.WaitOne(CMD_TIMEOUT))
                {
                    throw CommandTimeout();
                }

                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                byte returnCode = ReadByte();
                // A FAIL reply here carries the rejected block number before the failure code, so
                // both are read for the message.
                if (returnCode == (int)AISG11ReturnCode.FAIL)
                {
                    ushort blockNbr = ReadUInt16();
                    throw new AISGException(string.Format("Command failed: BlockNumber = {0}, ReturnCode = {1}", blockNbr, ((AISG11ReturnCode)ReadByte()).ToString()));
                }
                if (returnCode != (int)AISG11ReturnCode.OK)
                {
                    throw new AISGException(string.Format("Command failed: Invalid ReturnCode = {0}", returnCode));
                }
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /// <summary>
    /// Sends one segment as its number followed by length bytes of data starting at offset, then
    /// waits up to 5 s for each signal. An error report does not resend the segment; it re-arms the
    /// wait for the same reply. The loop leaves on a normal reply, on a bad return code, or after 5
    /// s without any signal.
    /// </summary>
    public void StoreDataBlockSegment(byte segmentNumber, byte[] data, int offset, int length)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISG11Command.StoreDataBlockSegment);
                WriteByte(segmentNumber);
                for (int i = 0; i < length; i++)
                { WriteByte(data[offset + i]); }
                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.StoreDataBlockSegment;
                _CommandEvent.Reset();
            }

            while (true)
            {
                try
                {
                    if (_CommandEvent.WaitOne(5 * 1000, false))
                    {
                        // An error report woke the wait, so the error is dropped and the same
                        // reply ID is armed again. The finally block then releases the receive
                        // thread before the next pass waits.
                        if (_Error != null)
                        {
                            Console.WriteLine("StoreDataBlockSegment TIMED OUT");
                            _Error = null;
                            _ResponseID = (byte)AISG11Command.StoreDataBlockSegment;
                            _CommandEvent.Reset();
                            continue;
                        }

                        // Veryfiy
                        ReadByte();

                        // L
                        ReadByte();

                        // RetCode
                        ThrowExceptionIfBadReturnCode(ReadByte());
                        break;
                    }
                    else
                    {
                        // After 5 s of silence the awaited ID is cleared under _MessageLock, so a
                        // late reply no longer matches, and then the exception is thrown.
                        lock (_MessageLock)
                        {
                            _ResponseID = -1;
                        }
                        throw new AISGException("StoreDataBlockSegment command took too long (> 5s) to respond");
                    }
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
    }

    /// <summary>
    /// Ends the download with a single parameter byte of 1 and allows 5 s for the reply instead of
    /// CMD_TIMEOUT.
    /// </summary>
    public void DownloadEnd()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISG11Command.DownloadEnd);
                WriteByte((byte)1);
                WriteMessageEnd();

                _ResponseID = (byte)AISG11Command.DownloadEnd;
                _CommandEvent.Reset();
            }
            try
            {
                if (false == _CommandEvent.WaitOne(5 * 1000))
                {
                    throw CommandTimeout();
                }

                ThrowExceptionIfErrorReceived();

                // Veryfiy
                ReadByte();

                // L
                ReadByte();

                // RetCode
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }
}
}
