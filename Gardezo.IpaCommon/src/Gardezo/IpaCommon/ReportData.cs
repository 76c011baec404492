/*
 * Groups a report's site details with its list of report items.
 */
using System;
using System.Collections.Generic;
using Gardezo.IpaCommon;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class ReportData
    {
        public ReportSiteDetails SiteDetails;
        public List<ReportItem> Items;
    }
}
