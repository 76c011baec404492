namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// How a trace offset is applied.
    /// </summary>
    public enum OffsetType
    {
        Gain,
        Attenuation,
        Minus
    }
}
