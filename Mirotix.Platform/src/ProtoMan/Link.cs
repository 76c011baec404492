namespace Mirotix.Platform.ProtoMan
{
    /// <summary>
    /// The framing link of this stack's protocol clients: Gardezo.Platform's Protoman link, run over
    /// a stream of this stack (whose Accept/Open/Read/Write and events it hands on).
    /// </summary>
    public class Link : Gardezo.Platform.Protoman.Link
    {
        public Link(Stream stream, Gardezo.Platform.ILogger logger)
            : base(new LinkStream(stream), 1, logger)
        {
        }

        private sealed class LinkStream : Gardezo.Platform.Protoman.Stream
        {
            private readonly Stream m_stream;

            public LinkStream(Stream stream)
            {
                m_stream = stream;
                m_stream.Closed += (sender, e) => OnClosed(e);
                m_stream.DataReceived += (sender, e) => OnDataReceived(e);
                m_stream.ConnectionLost += (sender, e) => OnConnectionLost(e);
            }

            public override void Accept() => m_stream.Accept();

            public override void Open() => m_stream.Open();

            public override bool IsOpen() => m_stream.IsOpen();

            public override void Close() => m_stream.Close();

            public override int Read(byte[] buffer, int offset, int count) => m_stream.Read(buffer, offset, count);

            public override void Write(byte[] buffer, int offset, int count) => m_stream.Write(buffer, offset, count);
        }
    }
}
