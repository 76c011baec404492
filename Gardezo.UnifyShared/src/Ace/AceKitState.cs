namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// What the user must do next with the ACE kit.
    /// </summary>
    public enum AceKitState
    {
        Ready,
        ConnectRtf,
        DisconnectRtf,
        WrongRtf,
        ConnectStandard,
        ConnectedStandard,
        DisconnectStandard,
        WrongStandard,
        Calibrating
    }
}
