/*
 * Groups results of many sweep types into one XML document, with one list per concrete result
 * type. The constructor sorts an input sequence into those lists by runtime type, and AllResults
 * joins them back into one sequence. Load and Save move the whole collection through a single
 * XmlSerializer: files are opened read-only for Load and created or truncated for Save.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class ResultCollection
    {
        public List<NoiseFloorResult> NoiseFloorResults { get; set; }
        public List<ResidualPimResult> ResidualPimResults { get; set; }
        public List<StandardPimResult> StandardPimResults { get; set; }
        public List<AnalyserBandpassResult> AnalyserBandpassResults { get; set; }
        public List<DtfResult> DtfResults { get; set; }
        public List<DtpCalResult> DtpCalResults { get; set; }
        public List<DtpResult> DtpResults { get; set; }
        public List<RtfPimBandpassResult> RtfPimBandpassResults { get; set; }
        public List<RtfRlBandpassResult> RtfRlBandpassResults { get; set; }
        public List<StandardRlResult> StandardRlResults { get; set; }

        /// <summary>
        /// XmlSerializer needs this constructor. It leaves every list null, so reading AllResults
        /// throws until every list is set.
        /// </summary>
        public ResultCollection()
        {
        }

        /// <summary>
        /// Enumerates results once per list, ten times in all, so a lazy query is re-run each time.
        /// Order within a type is kept, and an item of none of these types is dropped. For example,
        /// [Dtf a, NoiseFloor b, Dtf c] gives NoiseFloorResults [b], DtfResults [a, c] and eight
        /// empty, non-null lists. A null argument makes Where throw ArgumentNullException.
        /// </summary>
        public ResultCollection(IEnumerable<Result> results)
        {
            NoiseFloorResults = results.Where(r => r is NoiseFloorResult).Cast<NoiseFloorResult>().ToList();
            ResidualPimResults = results.Where(r => r is ResidualPimResult).Cast<ResidualPimResult>().ToList();
            StandardPimResults = results.Where(r => r is StandardPimResult).Cast<StandardPimResult>().ToList();
            AnalyserBandpassResults = results.Where(r => r is AnalyserBandpassResult).Cast<AnalyserBandpassResult>().ToList();
            DtfResults = results.Where(r => r is DtfResult).Cast<DtfResult>().ToList();
            DtpCalResults = results.Where(r => r is DtpCalResult).Cast<DtpCalResult>().ToList();
            DtpResults = results.Where(r => r is DtpResult).Cast<DtpResult>().ToList();
            RtfPimBandpassResults = results.Where(r => r is RtfPimBandpassResult).Cast<RtfPimBandpassResult>().ToList();
            RtfRlBandpassResults = results.Where(r => r is RtfRlBandpassResult).Cast<RtfRlBandpassResult>().ToList();
            StandardRlResults = results.Where(r => r is StandardRlResult).Cast<StandardRlResult>().ToList();
        }

        /// <summary>
        /// Not serialized, because each result is already written through its own list.
        /// Concat&lt;Result&gt; widens the first list to Result. The order is fixed, from
        /// NoiseFloorResults first to StandardRlResults last, and later additions to the lists show
        /// up when the sequence is enumerated.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<Result> AllResults
        {
            get
            {
                return NoiseFloorResults
                    .Concat<Result>(ResidualPimResults)
                    .Concat(StandardPimResults)
                    .Concat(AnalyserBandpassResults)
                    .Concat(DtfResults)
                    .Concat(DtpCalResults)
                    .Concat(DtpResults)
                    .Concat(RtfPimBandpassResults)
                    .Concat(RtfRlBandpassResults)
                    .Concat(StandardRlResults);
            }
        }

        public static ResultCollection Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        public static ResultCollection Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ResultCollection));
            return (ResultCollection)serializer.Deserialize(stream);
        }

        public void Save(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(stream);
            }
        }

        public void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ResultCollection));
            serializer.Serialize(stream, this);
        }
    }
}
