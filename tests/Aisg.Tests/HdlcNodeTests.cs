using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Hdlc;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Internal.Scheduler;

namespace Aisg.Tests;

/// <summary>
/// A node's send and receive sequence numbers, driven the way the scheduler drives a node: it asks
/// for the next frame to send and hands on each frame received (with its FCS).
/// </summary>
public class HdlcNodeTests
{
    private sealed class Node : HDLCNode
    {
        public readonly List<byte[]> Messages = new();

        public Node() : base(new AISGLog()) => _Address = 3;

        public override AISGProtocolVersion ProtocolVersion => AISGProtocolVersion.AISG20;
        protected override void OnReceiveTimeout() { }
        protected override void OnInvalidFrame() { }
        protected override void OnResetRequiredBecauseOfHDLCError() => throw new InvalidOperationException("N(r) error");
        protected override void OnInformationFrame(DateTime frameReceived, byte[] iField) => Messages.Add(iField);

        public void Send(byte[] message)
        {
            var frame = new InformationFrame();
            frame.IField.Write(message);
            TransmitFrame(frame);
        }
    }

    private static void Receive(IScheduledCommunicationConsumer node, byte[] frame)
    {
        var fcs = Hdlc.Fcs(frame);
        node.OnFrameReceived(DateTime.Now, frame.Concat(new[] { (byte)fcs, (byte)(fcs >> 8) }).ToArray());
    }

    [Fact]
    public void Frame_acknowledged_by_RNR_is_not_sent_again()
    {
        var node = new Node();
        IScheduledCommunicationConsumer scheduled = node;
        node.Send(new byte[] { 0x33, 0x02, 0x00, 0x2D, 0x00 });
        Assert.NotNull(scheduled.GetNextFrameToSend(out _));

        // The device is busy but has taken the frame: N(r) 1 acknowledges N(s) 0.
        Receive(node, SupervisoryFrame.RNR.GetBytes(3, 0, 1));

        Assert.Null(scheduled.GetNextFrameToSend(out _));
    }

    [Fact]
    public void Repeated_information_frame_is_handed_on_once()
    {
        var node = new Node();
        var frame = new InformationFrame();
        frame.IField.Write(new byte[] { 0x34, 0x03, 0x00, 0x00, 0x2D, 0x00 });
        var bytes = frame.GetBytes(3, 0, 0);

        Receive(node, bytes);
        // The device missed the acknowledgement and sends the same frame again.
        Receive(node, bytes);

        Assert.Single(node.Messages);
    }
}
