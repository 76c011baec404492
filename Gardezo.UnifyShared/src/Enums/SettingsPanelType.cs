namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The panels of the settings view.
    /// </summary>
    public enum SettingsPanelType
    {
        General,
        Units,
        Reports,
        Account,
        About
    }
}
