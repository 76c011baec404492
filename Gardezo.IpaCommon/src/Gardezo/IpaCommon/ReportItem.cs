/*
 * Describes one report entry: id, type, processing and pass state, peak text, a thumbnail as
 * bytes, tags, labels and a plot flag.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class ReportItem
    {
        public string Id;
        public string Type;
        public bool Processing;
        public string Peak;
        public bool? Pass; 
        public byte[] Thumbnail;
        public readonly List<string> Tags = new List<string>();
        public readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        public bool HasPlot;
    }
}
