/*
 * Simulates the far side of an AISG bus for the tests. Hdlc frames and checks octets on its own,
 * AisgDevice answers each decoded frame as one station keeping its address, link state and
 * sequence counts, and BusModem joins them to the library as an AISGModem whose stream carries the
 * bytes. The library's writes are decoded on the writing thread, and each frame is offered to
 * every device on the bus. Answers are queued and delivered by a background thread that raises the
 * modem's received-data callback, so the library reads them as serial input that arrives later.
 * Frames that fail the FCS are kept in Decoder.BadFrames and never reach a device.
 */
using System.Collections.Concurrent;
using Gardezo.AisgLibrary;
using Gardezo.AisgModem;

namespace Aisg.Tests;

/// <summary>
/// HDLC octet framing written from the AISG/HDLC rules (flag 0x7E, escape 0x7D, FCS-16 sent low
/// byte first), independent of the library's FrameTransmitter/FrameReceiver.
/// </summary>
static class Hdlc
{
    /// <summary>
    /// Reflected CRC-16: polynomial 0x8408 (0x1021 bit-reversed), start value 0xFFFF, least
    /// significant bit first, result complemented; no bytes at all give 0x0000.
    /// </summary>
    public static ushort Fcs(IEnumerable<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
        }
        return (ushort)~crc;
    }

    public static byte[] Encode(byte[] frame)
    {
        var fcs = Fcs(frame);
        // The FCS goes out low byte first and is escaped like the data, since either of its bytes
        // may be 0x7E or 0x7D.
        var body = frame.Concat(new[] { (byte)fcs, (byte)(fcs >> 8) });
        var outBytes = new List<byte> { 0x7E };
        foreach (var b in body)
        {
            // An escaped byte is sent as 0x7D, then the byte XOR 0x20: 0x7E becomes 0x7D 0x5E, and
            // 0x7D becomes 0x7D 0x5D.
            if (b == 0x7E || b == 0x7D) { outBytes.Add(0x7D); outBytes.Add((byte)(b ^ 0x20)); }
            else outBytes.Add(b);
        }
        outBytes.Add(0x7E);
        return outBytes.ToArray();
    }

    /// <summary>Splits a byte stream into frames (address, control, info), checking each FCS.</summary>
    public sealed class Decoder
    {
        /// <summary>
        /// _frame stays null until the first flag, so bytes before it are ignored; after that each
        /// flag closes the frame in progress and opens the next, so back-to-back frames may share
        /// one flag.
        /// </summary>
        private List<byte>? _frame;
        private bool _escape;
        public List<byte[]> BadFrames { get; } = new();

        /// <summary>
        /// Feed is lazy: nothing is decoded and no state changes until the result is enumerated. A
        /// frame split across calls carries over in _frame and _escape.
        /// </summary>
        public IEnumerable<byte[]> Feed(byte[] data)
        {
            foreach (var b in data)
            {
                if (b == 0x7E)
                {
                    // Fewer than four bytes (address, control and two FCS bytes) are dropped
                    // without a report; this also covers the empty run between two adjacent flags.
                    if (_frame != null && _frame.Count >= 4)
                    {
                        var body = _frame.Take(_frame.Count - 2).ToArray();
                        var fcs = Fcs(body);
                        if (_frame[^2] == (byte)fcs && _frame[^1] == (byte)(fcs >> 8)) yield return body;
                        else BadFrames.Add(_frame.ToArray());
                    }
                    _frame = new List<byte>();
                    _escape = false;
                }
                else if (_frame == null) { }
                else if (b == 0x7D) _escape = true;
                else { _frame.Add(_escape ? (byte)(b ^ 0x20) : b); _escape = false; }
            }
        }
    }
}

/// <summary>
/// A device on the AISG bus, answering as an AISG 2.0 RET or TMA would: device scan and address
/// assignment by XID, SNRM/DISC, RR polls, numbered I frames carrying procedures.
/// </summary>
sealed class AisgDevice
{
    private readonly byte[] _uid;
    private readonly AISGDeviceType _type;
    private byte _ns, _nr;

    public AisgDevice(string vendorCode, string serial, AISGDeviceType type)
    {
        _uid = System.Text.Encoding.ASCII.GetBytes(vendorCode + serial);
        _type = type;
    }

    public byte Address { get; private set; }
    public bool Connected { get; private set; }
    public bool Silent { get; set; }
    public short Tilt { get; private set; }
    public byte Gain { get; private set; }
    public List<byte[]> Procedures { get; } = new();

    public byte[]? Answer(byte[] frame)
    {
        if (Silent) return null;
        byte address = frame[0], control = frame[1];
        var info = frame.Skip(2).ToArray();
        // Broadcast 0xFF reaches every device; any other address must match this one, and a device
        // still at address 0 takes no addressed frame.
        if (address != 0xFF && (address != Address || Address == 0)) return null;

        // Control bits ending in 11 mark an unnumbered frame; masking off 0x10 (poll/final) makes
        // 0xAF and 0xBF both XID, 0x83 and 0x93 SNRM, and 0x43 and 0x53 DISC.
        if ((control & 0x03) == 0x03)
        {
            var command = control & 0xEF;
            if (command == 0xAF) return Xid(info);
            // SNRM brings the link up and resets both sequence counts; the answer is UA (0x73).
            if (command == 0x83) { Connected = true; _ns = _nr = 0; return new byte[] { Address, 0x73 }; }
            // DISC is answered with UA if the link was up and with DM (0x1F) if it was not.
            if (command == 0x43) { var wasConnected = Connected; Connected = false; return new byte[] { Address, wasConnected ? (byte)0x73 : (byte)0x1F }; }
            return null;
        }
        if (!Connected) return new byte[] { Address, 0x1F }; // DM
        // An RR poll is answered with RR carrying the device's N(R) in bits 5-7.
        if ((control & 0x03) == 0x01) return new byte[] { Address, (byte)(0x11 | (_nr << 5)) }; // RR
        // N(S) sits in bits 1-3. It is acknowledged only if it is the expected one, counting
        // modulo 8, so a repeated frame leaves _nr unchanged but is still answered.
        if (((control >> 1) & 0x07) == _nr) _nr = (byte)((_nr + 1) & 0x07);
        var reply = Procedure(info);
        var i = new List<byte> { Address, (byte)((_nr << 5) | 0x10 | (_ns << 1)) };
        _ns = (byte)((_ns + 1) & 0x07);
        i.AddRange(reply);
        return i.ToArray();
    }

    private byte[]? Xid(byte[] info)
    {
        var p = ParseUserParameters(info);
        // Parameter 0x07 puts the device back at address 0 and disconnected, and gets no answer.
        if (p.TryGetValue(0x07, out _)) { Address = 0; Connected = false; return null; }       // reset
        if (!p.TryGetValue(0x01, out var uid)) return null;
        // Assignment needs the full unique id to match, and the answer already comes from the new
        // address.
        if (p.TryGetValue(0x02, out var addr))                                                   // address assignment
        {
            if (!uid.SequenceEqual(_uid)) return null;
            Address = addr[0];
            return XidFrame(Address, (0x01, _uid), (0x02, new[] { Address }), (0x04, new[] { (byte)_type }));
        }
        // A scan compares, byte by byte, only the bits set in the mask, padding the shorter id
        // with zeros. A mask of FF FF followed by zeros matches every device whose id begins with
        // the same two bytes as the id asked for.
        if (!p.TryGetValue(0x03, out var mask)) return null;                                      // device scan
        for (int k = 0; k < mask.Length; k++)
        {
            byte mine = k < _uid.Length ? _uid[k] : (byte)0;
            byte wanted = k < uid.Length ? uid[k] : (byte)0;
            if ((mine & mask[k]) != (wanted & mask[k])) return null;
        }
        return XidFrame(Address, (0x01, _uid), (0x04, new[] { (byte)_type }), (0x06, _uid.Take(2).ToArray()));
    }

    private static Dictionary<byte, byte[]> ParseUserParameters(byte[] info)
    {
        var result = new Dictionary<byte, byte[]>();
        // Info must begin with 0x81. Each group is an id and a length, and only the parameters of
        // group 0xF0 (id, length, value) are kept; a later duplicate id replaces an earlier one.
        if (info.Length < 3 || info[0] != 0x81) return result;
        int pos = 1;
        while (pos + 1 < info.Length)
        {
            byte group = info[pos], length = info[pos + 1];
            if (group == 0xF0)
            {
                int p = pos + 2;
                while (p < pos + 2 + length) { result[info[p]] = info.Skip(p + 2).Take(info[p + 1]).ToArray(); p += 2 + info[p + 1]; }
            }
            pos += 2 + length;
        }
        return result;
    }

    private static byte[] XidFrame(byte address, params (byte id, byte[] value)[] parameters)
    {
        // Builds the reply in the layout ParseUserParameters reads: control 0xBF (XID with the
        // final bit), 0x81, group 0xF0 and its length, then id, length and value for each
        // parameter; the group length is one byte.
        var group = parameters.SelectMany(p => new[] { p.id, (byte)p.value.Length }.Concat(p.value)).ToArray();
        return new byte[] { address, 0xBF, 0x81, 0xF0, (byte)group.Length }.Concat(group).ToArray();
    }

    private byte[] Procedure(byte[] message)
    {
        Procedures.Add(message);
        byte id = message[0];
        // A procedure message is an id, two length bytes, then the body, which is taken as every
        // byte after the third.
        var body = message.Skip(3).ToArray();
        byte[] data;
        switch (id)
        {
            case 0x33: Tilt = (short)(body[0] | (body[1] << 8)); data = new byte[] { 0x00 }; break;
            case 0x34: data = new byte[] { 0x00, (byte)Tilt, (byte)(Tilt >> 8) }; break;
            case 0x05: data = new byte[] { 0x00 }.Concat(Text("GZ")).Concat(Text("RET-1")).Concat(Text("PN-7")).Concat(Text("2.1")).ToArray(); break;
            case 0x72: Gain = body[1]; data = new byte[] { body[0], 0x00 }; break;
            case 0x73: data = new byte[] { body[0], 0x00, Gain }; break;
            case 0x84: data = new byte[] { body[0], 0x00, 0x38, 0xFF }; break; // multi-antenna device data: -20.0 degrees
            default: data = new byte[] { 0x0B, 0x19 }; break; // FAIL, UnknownProcedure
        }
        // Replies use the same layout, with the length low byte first; the SetTilt reply, for
        // example, is 33 01 00 00.
        return new[] { id, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
    }

    private static IEnumerable<byte> Text(string s) => new[] { (byte)s.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(s));
}

/// <summary>
/// A modem whose stream the test drives: what the library writes goes to the devices on the bus,
/// and their answers come back through the modem's received-data path, on another thread, as from
/// a serial line.
/// </summary>
sealed class BusModem : AISGModem
{
    private readonly AisgDevice[] _devices;
    private readonly Hdlc.Decoder _decoder = new();
    /// <summary>
    /// _toHost holds encoded answer frames. The background thread moves their bytes into _received
    /// and raises OnPortDataReceived, and the library's Read then drains _received.
    /// </summary>
    private readonly BlockingCollection<byte[]> _toHost = new();
    private readonly ConcurrentQueue<byte> _received = new();
    private Thread? _thread;

    public BusModem(params AisgDevice[] devices) => _devices = devices;

    public List<byte[]> SentFrames { get; } = new();

    public override InterfaceMode Mode { get; set; }
    public override bool PowerGood => true;

    public override void Open()
    {
        Stream = new BusStream(this);
        _thread = new Thread(() =>
        {
            foreach (var bytes in _toHost.GetConsumingEnumerable())
            {
                foreach (var b in bytes) _received.Enqueue(b);
                OnPortDataReceived();
            }
        }) { IsBackground = true };
        _thread.Start();
    }

    public override void Close()
    {
        // After CompleteAdding, the delivery thread delivers any answers still queued and then
        // leaves its loop.
        _toHost.CompleteAdding();
        Stream = null;
    }

    private void FromHost(byte[] buffer, int offset, int count)
    {
        // Decoding, answering and queuing all happen inside the library's Write call; only
        // delivery runs on the other thread.
        foreach (var frame in _decoder.Feed(buffer.Skip(offset).Take(count).ToArray()))
        {
            lock (SentFrames) SentFrames.Add(frame);
            foreach (var device in _devices)
            {
                var answer = device.Answer(frame);
                if (answer != null) _toHost.Add(Hdlc.Encode(answer));
            }
        }
    }

    private sealed class BusStream(BusModem modem) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            while (n < count && modem._received.TryDequeue(out var b)) buffer[offset + n++] = b;
            return n;
        }
        public override void Write(byte[] buffer, int offset, int count) => modem.FromHost(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
