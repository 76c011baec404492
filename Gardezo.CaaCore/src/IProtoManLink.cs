using Gardezo.Platform.ProtoMan;

namespace Gardezo.CaaCore;

/// <summary>
/// What ProtoManCore asks of the iVA and iWA links (each protocol's own Link).
/// </summary>
internal interface IProtoManLink
{
    event EventHandler<ClosedEventArgs> Closed;
    void Accept();
    void Open();
    bool CheckPower();
    bool IsOpen();
    void Close();
    void Terminate(string message);
    void SendMessage(byte[] message);
}
