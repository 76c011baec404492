/*
 * Delegate signature for drive-detector events, receiving the sender and event arguments.
 */
namespace Mirotix.Platform
{
  public delegate void DriveDetectorEventHandler(object sender, DriveDetectorEventArgs e);
}
