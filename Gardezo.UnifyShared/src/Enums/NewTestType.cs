namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The tests that can be added to a mode.
    /// </summary>
    public enum NewTestType
    {
        PIM,
        SweptPIM,
        PIMFinder,
        RTF,
        ReturnLoss,
        DTF,
        CableLoss,
        Transmission,
        Spectrum,
        ChannelPower
    }
}
