/*
 * Holds report options: an orientation, the PimUnit, and a contact name and details.
 */
namespace Gardezo.UnifyApi
{
    public class ReportSettings
    {
        public Orientation? Orientation { get; set; }
        public Unit? PimUnit { get; set; }
        public string ContactName { get; set; }
        public string ContactDetails { get; set; }
    }
}
