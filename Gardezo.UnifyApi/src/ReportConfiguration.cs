/*
 * Collects free-text fields for a report: comment, location description, operator and site.
 */
namespace Gardezo.UnifyApi
{
    public class ReportConfiguration
    {
        public string Comment { get; set; }
        public string LocationDescription { get; set; }
        public string Operator { get; set; }
        public string Site { get; set; }
    }
}
