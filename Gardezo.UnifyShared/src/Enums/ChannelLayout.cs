namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// How a channel's plots are laid out.
    /// </summary>
    public enum ChannelLayout
    {
        Vertical,
        Horizontal
    }
}
