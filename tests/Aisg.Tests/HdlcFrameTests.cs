using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc;
using Gardezo.AisgLibrary.Internal.Hdlc;
using AisgUser = Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Aisg.Tests;

public class HdlcFrameTests
{
    /// <summary>
    /// The frame holds 0x7E and 0x7D, the HDLC flag and escape bytes, so encoding it must escape
    /// both.
    /// </summary>
    private static readonly byte[] Frame = { 0x03, 0x10, 0x7E, 0x01, 0x7D, 0x42 };

    [Fact]
    public void Transmitter_escapes_flags_and_appends_fcs()
    {
        var modem = new BusModem();
        modem.Open();
        byte[]? written = null;
        modem.DataTransmitted += d => written = d;

        new FrameTransmitter(modem).Transmit(Frame);

        // The modem event gets the encoded bytes with flags, escapes and FCS, while SentFrames
        // keeps the frame as it was before encoding.
        Assert.Equal(Hdlc.Encode(Frame), written);
        Assert.Equal(Frame, Assert.Single(modem.SentFrames));
    }

    [Fact]
    public void Receiver_returns_good_frames_and_drops_bad_fcs()
    {
        var (receiver, frames, errors) = ReceiverWithLogs();

        var good = Hdlc.Encode(Frame);
        var bad = Hdlc.Encode(new byte[] { 0x03, 0x73 });
        // Flips one bit in the byte just before the closing flag, so this frame's checksum no
        // longer matches.
        bad[^2] ^= 0x01;
        var stream = good.Concat(bad).ToArray();
        // Arrives in two reads, split inside the escaped flag.
        receiver.ProcessReceivedData(stream, 4);
        receiver.ProcessReceivedData(stream.Skip(4).ToArray(), stream.Length - 4);

        var frame = Assert.Single(frames);
        // The receiver hands on each frame with its two FCS bytes still attached, so they are cut
        // off before comparing.
        Assert.Equal(Frame, frame.Take(frame.Length - 2));
        Assert.Contains("HDLC CRC Error", errors);
    }

    [Fact]
    public void Receiver_keeps_a_frame_that_shares_its_opening_flag()
    {
        var (receiver, frames, errors) = ReceiverWithLogs();

        var second = new byte[] { 0x03, 0x73 };
        // The second frame reuses the first one's closing flag; the third brings its own.
        var stream = Hdlc.Encode(Frame).Concat(Hdlc.Encode(second).Skip(1)).Concat(Hdlc.Encode(Frame)).ToArray();
        receiver.ProcessReceivedData(stream, stream.Length);

        Assert.Equal(3, frames.Count);
        Assert.Equal(second, frames[1].Take(frames[1].Length - 2));
        Assert.Empty(errors);
    }

    /// <summary>A frame receiver with the frames it hands on and the error titles it logs.</summary>
    private static (FrameReceiver, List<byte[]>, List<string>) ReceiverWithLogs()
    {
        var log = new AISGLog();
        var errors = new List<string>();
        log.ErrorMessage += (_, title, _, _) => errors.Add(title);
        var receiver = new FrameReceiver(log);
        var frames = new List<byte[]>();
        receiver.HDLCFrameReceived += (_, data) => frames.Add(data);
        return (receiver, frames, errors);
    }

    [Fact]
    public void Xid_parameters_survive_a_round_trip()
    {
        var set = new ParameterSet();
        set.TheHDLCParameters.Add(new MaxTXInfoFieldLength(74));
        set.TheHDLCParameters.Add(new RXWindowSize(1));
        set.TheAISGUserParameters.Add(new AisgUser.UniqueIdentifier(new byte[] { 0x47, 0x5A, 0x31 }));
        set.TheAISGUserParameters.Add(new AisgUser.NodeAddress(9));
        var xid = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
        set.WriteToIField(xid.IField);
        // Address 5 comes first; 0xBF is the HDLC XID control byte with the poll/final bit set.
        var bytes = xid.GetBytes(5, 0, 0);
        Assert.Equal(new byte[] { 5, 0xBF }, bytes.Take(2));

        var parsed = ParameterSet.Parse(DateTime.Now, bytes.Skip(2).ToArray(), new AISGLog());

        // Parameters must come back in the order they were added, since they are read by index.
        Assert.Equal(74u, Assert.IsType<MaxTXInfoFieldLength>(parsed.TheHDLCParameters[0]).Value);
        Assert.Equal(1u, Assert.IsType<RXWindowSize>(parsed.TheHDLCParameters[1]).Value);
        Assert.Equal(new byte[] { 0x47, 0x5A, 0x31 }, Assert.IsType<AisgUser.UniqueIdentifier>(parsed.TheAISGUserParameters[0]).Value);
        Assert.Equal(9, Assert.IsType<AisgUser.NodeAddress>(parsed.TheAISGUserParameters[1]).Value);
    }
}
