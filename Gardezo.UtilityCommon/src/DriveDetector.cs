namespace Gardezo.UtilityCommon
{
    /// <summary>
    /// Handler for drive arrived and drive removed events.
    /// </summary>
    public delegate void DriveDetectorEventHandler(object sender, DriveDetectorEventArgs e);
}
