/*
 * Models a numeric interval from Start to End with an optional Step, where a Step of zero lets any
 * value in between count. GetClosestValueInRange snaps a value to the step grid, Contains builds
 * on that snapping, and GetValues lists the grid points. ToString writes a 'Start:End[:Step]' text
 * that Parse reads back, and the type converter and the JSON dictionary-key handling reuse both.
 * XML attributes and Deserialize carry the three numbers separately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Gardezo.Platform;

[Serializable]
[XmlRoot("Range")]
[TypeConverter(typeof(RangeConverter))]
[JsonConverter(typeof(RangeJsonConverter))]
public class Range
{
    #region Fields
    /// <summary>
    /// Shared all-zero instance, returned by Intersect when the ranges do not overlap; IsEmpty is
    /// true for it.
    /// </summary>
    public static Range Empty = new Range();
    #endregion

    #region Constructors
    public Range()
    {

    }

    public Range(Range range) : this(range.Start, range.End, range.Step)
    {

    }

    public Range(double start, double end) : this(start, end, 0)
    {

    }

    public Range(double start, double end, double step)
    {
        Start = start;
        End = end;
        Step = step;
    }

    /// <summary>
    /// Scales Start and End but keeps Step unchanged, so 0:10:2 / 2 gives 0:5:2.
    /// </summary>
    public static Range operator /(Range range, double d)
    {
        var retVal = new Range(range);

        retVal.Start = retVal.Start / d;
        retVal.End = retVal.End / d;

        return retVal;
    }
    #endregion

    #region Public Properties
    [XmlAttribute("Start")]
    public double Start { get; set; }

    [XmlAttribute("End")]
    public double End { get; set; }

    [XmlAttribute("Step")]
    public double Step { get; set; }

    public double Span => End - Start;

    /// <summary>
    /// Step is ignored, so 0:0:1 also counts as empty.
    /// </summary>
    public bool IsEmpty => Start == 0 && End == 0;
    #endregion

    #region Public Methods
    // Helper method to help simplify code that needs to check range null or empty
    public static bool IsNullOrEmpty(Range range)
    {
        return range == null || range.IsEmpty;
    }

    public bool Contains(double value)
    {
        // A value is contained only if snapping leaves it unchanged, within a millionth of Step for
        // rounding error (0:1:0.1 holds 0.3). With 0:10:2, the value 3 snaps to 4, so it is not
        // contained.
        double closest = GetClosestValueInRange(value);
        return value == closest || Math.Abs(value - closest) <= Math.Abs(Step) * 1e-6;
    }

    public bool Contains(Range range)
    {
        // Only the two endpoints are tested against this range's bounds and Step: with 0:10:2, the
        // range 2:8 is contained but 3:8 is not.
        return Contains(range.Start) && Contains(range.End);
    }

    public Range Intersect(Range range)
    {
        // Assumes both ranges run low to high. 0:5 and 5:10 touch and yield 5:5, while 0:4 and
        // 5:10 yield Empty; a result keeps this instance's Step.
        if (End < range.Start || range.End < Start)
        {
            return Range.Empty;
        }

        return new Range(Math.Max(Start, range.Start), Math.Min(End, range.End), Step);
    }

    public override bool Equals(object obj)
    {
        return (obj is Range) && (((Range)obj).Start == Start && ((Range)obj).End == End && ((Range)obj).Step == Step);
    }

    public override int GetHashCode()
    {
        // Hashes the ToString text, which is built from the same three numbers Equals compares.
        return ToString().GetHashCode();
    }

    public override string ToString()
    {
        if (Step == 0)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Start, End);
        }
        else
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", Start, End, Step);
        }
    }

    public Range Copy()
    {
        return new Range(this);
    }

    public void Swap()
    {
        double temp = End;

        End = Start;
        Start = temp;
    }

    public bool Sort(bool ascending)
    {
        // Equal endpoints are never swapped, and Step is left as it is; the return value reports
        // whether a swap happened.
        if ((ascending && Start > End) || (!ascending && Start < End))
        {
            Swap();
            return true;
        }
        return false;
    }

    public List<double> GetValues()
    {
        return GetValues(Step, true);
    }

    public List<double> GetValues(bool alwaysAddLast)
    {
        return GetValues(Step, alwaysAddLast);
    }

    public List<double> GetValues(double increment)
    {
        return GetValues(increment, true);
    }

    public List<double> GetValues(double increment, bool alwaysAddLast, int? decimals = null)
    {
        // With decimals given, the bounds, the increment and every later step are rounded, so sums
        // such as 0.1+0.2 don't drift past end or miss it.
        double start = decimals.HasValue ? Math.Round(Start, decimals.Value) : Start;
        double end = decimals.HasValue ? Math.Round(End, decimals.Value) : End;
        increment = decimals.HasValue ? Math.Round(increment, decimals.Value) : increment;

        // A zero increment can describe only a single point; otherwise the loop would never
        // finish.
        if (increment == 0)
        {
            if (start == end)
            {
                return new List<double>() { start };
            }
            else
            {
                throw new ArgumentException("Cannot increment by zero");
            }
        }

        List<double> retVal = new List<double>();

        // Only the size of the increment matters; the direction comes from comparing start and
        // end.
        if (increment < 0)
        {
            increment *= -1;
        }

        if (start <= end)
        {
            for (double d = start; d <= end; d = decimals.HasValue ? Math.Round(d + increment, decimals.Value) : d + increment)
            {
                retVal.Add(d);
            }
        }
        else
        {
            for (double d = start; d >= end; d = decimals.HasValue ? Math.Round(d - increment, decimals.Value) : d - increment)
            {
                retVal.Add(d);
            }
        }

        // Adds end when the steps pass over it: 0:10 by 3 gives 0, 3, 6, 9, then 10; 10:0 by 3
        // gives 10, 7, 4, 1, then 0.
        if (alwaysAddLast && !retVal.Contains(end))
        {
            retVal.Add(end);
        }

        return retVal;
    }

    public double GetClosestValueInRange(double value)
    {
        // Check range
        if (value < Start)
        {
            // Values outside the range clamp to the nearer bound before any snapping, assuming
            // Start <= End.
            return Start;
        }
        else if (value > End)
        {
            return End;
        }

        // Check step size
        if (Step != 0)
        {
            // Snaps to the nearest whole number of steps from Start; Math.Round's default rounds
            // halves to even, so with 0:10:2 the value 1 (0.5 steps) goes to 0 and 3 (1.5 steps)
            // to 4.
            return Math.Round((value - Start) / Step) * Step + Start;
        }
        else
        {
            return value;
        }
    }

    public static Range Parse(string s)
    {
        // Commas become dots, so '0,5:2' reads as 0.5 to 2. The numbers are then parsed with the
        // invariant culture.
        string[] components = s.Replace(',', '.').Split(':');
        if (components.Length == 2)
        {
            return new Range(double.Parse(components[0], CultureInfo.InvariantCulture), double.Parse(components[1], CultureInfo.InvariantCulture));
        }
        else if (components.Length == 3)
        {
            return new Range(double.Parse(components[0], CultureInfo.InvariantCulture), double.Parse(components[1], CultureInfo.InvariantCulture), double.Parse(components[2], CultureInfo.InvariantCulture));
        }
        else
        {
            throw new FormatException(string.Format("Unable to parse '{0}'. Range format is 'Start:End[:Step]'", s));
        }
    }

    public static Range Deserialize(XmlElement e)
    {
        // A missing attribute counts as zero, so an element with only Start and End gives Step 0.
        double start = Convert.ToDouble(e.Attributes["Start"]?.Value ?? "0.0", CultureInfo.InvariantCulture);
        double end = Convert.ToDouble(e.Attributes["End"]?.Value ?? "0.0", CultureInfo.InvariantCulture);
        double step = Convert.ToDouble(e.Attributes["Step"]?.Value ?? "0.0", CultureInfo.InvariantCulture);
        return new Range(start, end, step);
    }

    public static bool Equals(Range r1, Range r2)
    {
        if (ReferenceEquals(r1, r2))
        {
            return true;
        }

        if ((r1 is null) || (r2 is null))
        {
            return false;
        }

        return r1.Equals(r2);
    }
    #endregion
}
