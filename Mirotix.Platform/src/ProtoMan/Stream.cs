namespace Mirotix.Platform.ProtoMan
{
    /// <summary>
    /// The older stack's name for the transport base: Accept/Open/IsOpen/Close/Read/Write, Log and
    /// the OnClosed/OnDataReceived events are those of Gardezo.Platform's ProtoMan stream, so a
    /// stream of this stack also runs on the newer links.
    /// </summary>
    public abstract class Stream : Gardezo.Platform.ProtoMan.Stream
    {
    }
}
