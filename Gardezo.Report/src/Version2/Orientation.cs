/*
 * Page orientation choice: portrait or landscape.
 */
namespace Gardezo.Report.Version2
{
    public enum Orientation
    {
        Portrait,
        Landscape
    }
}
