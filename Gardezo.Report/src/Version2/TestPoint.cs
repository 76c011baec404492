/*
 * Carries the shared details of a report test point and the summary of its measured result, and
 * moves both between objects, XML and display text. TestPoint can be built from arguments, from
 * XML written by its own Serialize, or from a version 1 item. GenerateLabels turns its time,
 * location and comment into labels. TestResult keeps summary values with a unit, derives the
 * measurement type from that unit, and round-trips through Serialize and Deserialize under
 * matching element names.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Gardezo.Report;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Xml;
using System.Collections.Generic;
using Gardezo.Report.Version1;
using NodaTime;

namespace Gardezo.Report.Version2
{
    /// <summary>
    /// An individual point, test or in time mode. Each contains:
    ///  - Id and List of asset tags.
    ///  - Test Details including time, location, comment and tags.
    /// </summary>
    public abstract class TestPoint : AbstractItem
    {
        /// <summary>The absolute time of test completion.</summary>
        public DateTime? Time;
        /// <summary>The location of test.</summary>
        public Location Location;
        /// <summary>User entered comment.</summary>
        public string Comment;
        /// <summary>
        /// Classification tag for data filtering and category statistics.
        /// </summary>
        public List<string> Tags = new List<string>();

        /// <summary>
        /// Time is stored as passed; its DateTimeKind is not changed here, but GenerateLabels
        /// converts it to UTC, as Serialize does.
        /// </summary>
        public TestPoint(Guid id, IDictionary<string, string> assets, DateTime time, Location location, string comment, IEnumerable<string> tags) : base(id, assets)
        {
            Time = time;
            Location = location;
            Comment = comment;
            if (tags != null)
            {
                Tags.AddRange(tags);
            }
        }

        public TestPoint(XElement element) : base(element)
        {
            Tags = new List<string>();
            // Serialize writes UTC to the minute, so the value is marked UTC here; 14:05:59 UTC
            // comes back as 14:05:00.
            if (element.TryConvertValue("Time", out Time))
            {
                Time = DateTime.SpecifyKind(Time.Value, DateTimeKind.Utc);
            }
            element.TryConvertValue("Location", out Location);
            element.TryConvertValue("Comment", out Comment);
            // Each child value is trimmed and blank ones are dropped, so "  a ", "" and "b" give
            // "a" and "b"; without a Tags element the list stays empty.
            if (element.Element("Tags") != null)
            {
                Tags.Clear();
                var parsedTagsWithElement = element.Element("Tags").Elements().Where(el => el != null && el.Value != null).Select(el => new { element = el, tag = el.Value.Trim() });
                Tags.AddRange(parsedTagsWithElement.Where(d => !string.IsNullOrEmpty(d.tag)).Select(d => d.tag));
            }
        }

        /// <remarks>This is only used for ReportV1 upgrade testing, not supported in general.</remarks>
        public TestPoint(AbstractReportItem item) : base(Guid.NewGuid(), new Dictionary<string, string>())
        {
            // The version 1 item's id and assets are not carried over: a new Guid and an empty
            // asset map are used.
            Time = item.Time;
            Location = item.Location;
            Comment = item.Comment;
            Tags.AddRange(item.Tags);
        }

        public override XElement Serialize()
        {
            var element = base.Serialize();
            // ToUniversalTime treats a time of unspecified kind as local time, and the format
            // drops seconds.
            element.TryAdd("Time", Time?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm"));
            element.TryAdd("Location", Location);
            element.TryAdd("Comment", Comment);
            // An empty list writes no Tags element, which the XML constructor reads back as an
            // empty list.
            if (Tags.Count > 0)
            {
                element.Add(new XElement("Tags", Tags.Select(tag => new XElement("Tag", tag))));
            }
            return element;
        }

        public override Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions format)
        {
            var labels = new Dictionary<Label, string>();
            if (Time != null)
            {
                // Any exception while resolving format.TimeZone or formatting falls to the catch,
                // which shows the time in UTC with a " (UTC)" suffix.
                var displayZone = DateTimeZone.Utc;
                try
                {
                    displayZone = DateTimeUtil.GetTimeZoneFromID(format.TimeZone);
                    labels[Label.Time] = Instant.FromDateTimeUtc(Time.Value.ToUniversalTime()).InZone(displayZone).ToString("yyyy-MM-dd HH:mm", format.Culture.DateTimeFormat);
                }
                catch
                {
                    labels[Label.Time] = string.Format(@"{0} (UTC)", Instant.FromDateTimeUtc(Time.Value.ToUniversalTime()).InUtc().ToString("yyyy-MM-dd HH:mm", format.Culture.DateTimeFormat));
                }
            }
            if (Location != null)
            {
                // The N6 format uses the current thread culture, not format.Culture.
                labels[Label.Location] = $"{Location.Latitude:N6}, {Location.Longitude:N6}";
            }
            // Null fields get no label at all rather than an empty one.
            if (Comment != null)
            {
                labels[Label.Comment] = Comment;
            }
            return labels;
        }
    }

    /// <summary>
    /// Summary values of one test: lead, maximum and minimum points, average, ripple, two drive
    /// powers and a pass state, each null when absent.
    /// </summary>
    public class TestResult
    {
        public MeasurementType MeasurementType;
        public Unit Unit;

        public double? P1_dBm;
        public double? P2_dBm;

        public PointD? Lead;
        public PointD? Maximum;
        public PointD? Minimum;
        public double? Average;
        public double? Ripple;

        public bool? Pass;

        public TestResult(Unit unit, double? p1_dBm = null, double? p2_dBm = null, PointD? lead = null, PointD? maximum = null, PointD? minimum = null, double? average = null, double? ripple = null, bool? pass = null)
        {
            // Deriving the type from the unit keeps MeasurementType consistent with Unit.
            MeasurementType = unit.GetMeasurementType();
            Unit = unit;
            P1_dBm = p1_dBm;
            P2_dBm = p2_dBm;
            Lead = lead;
            Maximum = maximum;
            Minimum = minimum;
            Average = average;
            Ripple = ripple;
            Pass = pass;
        }

        public TestResult(XElement element)
        {
            Deserialize(element);
        }

        public TestResult(Version1.TestPoint testPoint)
        {
            // Only Time-mode points convert; every other mode throws InvalidOperationException.
            if (testPoint.Mode != "Time")
            {
                throw new InvalidOperationException($"A version 1 to 2 converter for '{testPoint.Mode}' mode test points has not be implemented due to the fact that it's not used in any products.");
            }
            MeasurementType = MeasurementType.Power;
            Unit = Unit.dBm;
            // A null, zero or negative version 1 power becomes null, because comparing a null
            // nullable double with 0 is false.
            P1_dBm = testPoint.P1_dBm > 0 ? testPoint.P1_dBm : (double?)null;
            P2_dBm = testPoint.P2_dBm > 0 ? testPoint.P2_dBm : (double?)null;

            // X is NaN because these values carry no position; PeakPIM_dBm fills Maximum, and
            // Minimum, Average and Ripple stay null.
            Lead = new PointD(Double.NaN, testPoint.PIM_dBm);
            Maximum = new PointD(Double.NaN, testPoint.PeakPIM_dBm);
            Minimum = null;
            Average = null;
            Ripple = null;

            Pass = testPoint.Pass;
        }

        public XElement Serialize()
        {
            // MeasurementType is written, but Deserialize ignores it and derives the type from
            // Unit again.
            var element = new XElement("TestResult",
                new XAttribute("MeasurementType", MeasurementType),
                new XAttribute("Unit", Unit));

            element.TryAdd("P1", P1_dBm);
            element.TryAdd("P2", P2_dBm);
            element.TryAdd("Lead", Lead);
            element.TryAdd("Maximum", Maximum);
            element.TryAdd("Minimum", Minimum);
            element.TryAdd("Average", Average);
            element.TryAdd("Ripple", Ripple);
            element.TryAdd("Pass", Pass);
            return element;
        }

        public void Deserialize(XElement element)
        {
            if (element.Name.LocalName != "TestResult")
            {
                throw new ArgumentException();
            }
            Unit = element.Attribute("Unit").Convert<Unit>();
            MeasurementType = Unit.GetMeasurementType();

            // The child names match those written by Serialize, so a serialized result reads back
            // into the same fields.
            element.TryConvertValue("P1", out P1_dBm);
            element.TryConvertValue("P2", out P2_dBm);
            element.TryConvertValue("Lead", out Lead);
            element.TryConvertValue("Maximum", out Maximum);
            element.TryConvertValue("Minimum", out Minimum);
            element.TryConvertValue("Average", out Average);
            element.TryConvertValue("Ripple", out Ripple);
            element.TryConvertValue("Pass", out Pass);
        }
    }
}
