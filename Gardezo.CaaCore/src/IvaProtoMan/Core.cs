namespace Gardezo.CaaCore.IvaProtoMan;

/// <summary>
/// ProtoManCore over the iVA link, whose messages are at most 512 bytes.
/// </summary>
internal class Core : ProtoManCore
{
    public Core(Link link) : base(link, 512)
    {
        link.MessageReceived += this.OnLinkMessageReceived;
    }
}
