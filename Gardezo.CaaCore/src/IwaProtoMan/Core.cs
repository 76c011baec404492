namespace Gardezo.CaaCore.IwaProtoMan;

/// <summary>
/// ProtoManCore over the iWA link, whose messages are at most 255 bytes.
/// </summary>
internal class Core : ProtoManCore
{
    public Core(Link link) : base(link, 255)
    {
        link.MessageReceived += this.OnLinkMessageReceived;
    }
}
