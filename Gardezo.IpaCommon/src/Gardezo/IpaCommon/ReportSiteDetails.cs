/*
 * Holds free-text site details for a report: site name, operator, location and comment.
 */
using System;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class ReportSiteDetails
    {
        public string SiteName;
        public string Operator;
        public string Location;
        public string Comment;
    }
}
