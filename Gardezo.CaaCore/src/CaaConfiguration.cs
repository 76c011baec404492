/*
 * Reads an analyser model's core configuration from XML into mutable properties and nested section
 * objects. ReadXml parses the stream and hands the root to Read, which first applies every Include
 * element through the caller's resolver, recursively, and then applies its own elements. Each
 * setting is assigned only when its element is present, so later files overwrite earlier values
 * and absent ones keep what was already there. Example: an included file sets
 * InputFrequencyStep_kHz to 1 and the including file sets it to 0.5, so the result is 0.5. All
 * numbers are parsed with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore
{
    /// <summary>
    /// Core configuration of an analyser model, read from "Configuration/Core/&lt;model&gt;-&lt;version&gt;.xml".
    /// The root element is CaaConfiguration; an &lt;Include file="…"/&gt; child is read first (through the
    /// caller's resolver) and the elements of the including file then override it. Every section
    /// is optional and keeps its defaults when absent. Frequencies are in kHz.
    /// </summary>
    public class CaaConfiguration
    {
        /// <summary>
        /// Frequency band the analyser measures.
        /// </summary>
        public Range InputFrequencyBand_kHz { get; set; } = new Range(0, 0);

        /// <summary>
        /// Minimum frequency step of every sweep.
        /// </summary>
        public double InputFrequencyStep_kHz { get; set; } = 1;

        /// <summary>
        /// Defaults to a single point, 1 to 1, until a MeasurementPointsRange element is read.
        /// </summary>
        public Range MeasurementPointsRange { get; set; } = new Range(1, 1);

        /// <summary>
        /// The sections are get-only and created once, so every included file and the including
        /// file write into the same objects.
        /// </summary>
        public RxSection Rx { get; } = new RxSection();
        public BatterySection Battery { get; } = new BatterySection();
        public ReflectometerSection Reflectometer { get; } = new ReflectometerSection();
        public TransometerSection Transometer { get; } = new TransometerSection();
        public ReceiverSection Spectrometer { get; } = new ReceiverSection();
        public ReceiverSection PimFinder { get; } = new ReceiverSection();

        public class RxSection
        {
            public double IntermediateFrequency_kHz { get; set; }
        }

        public class BatterySection
        {
            public double Warning_percent { get; set; }
            public double Shutdown_percent { get; set; }
        }

        public class ReflectometerSection
        {
            public AdcParams ADC { get; set; }
            public LoInjectionSide LoInjectionSide { get; set; } = LoInjectionSide.High;
            public List<Range> OslCalRanges_kHz { get; set; } = new List<Range>();
        }

        public class TransometerSection
        {
            public Range CalRange_kHz { get; set; } = new Range(0, 0);
        }

        public class ReceiverSection
        {
            public AdcParams ADC { get; set; }
            public LoInjectionSide LoInjectionSide { get; set; } = LoInjectionSide.High;
            public double RxLowThreshold_dBm { get; set; }
            public double RxHighThreshold_dBm { get; set; }
        }

        /// <summary>
        /// The resolver maps an Include element's file attribute to a loaded document.
        /// </summary>
        public void ReadXml(Stream stream, Func<string, XDocument> include)
        {
            Read(XDocument.Load(stream).Root, include);
        }

        private void Read(XElement root, Func<string, XDocument> include)
        {
            // Includes are applied before this file's own elements, and in document order, so a
            // later Include overrides an earlier one and this file overrides them all.
            foreach (var inc in root.Elements("Include"))
            {
                Read(include((string)inc.Attribute("file")).Root, include);
            }

            // A missing element leaves the current value, which is either the default or the value
            // from an include.
            var band = root.Element("InputFrequencyBand_kHz");
            if (band != null) { InputFrequencyBand_kHz = ReadRange(band); }
            var step = root.Element("InputFrequencyStep_kHz");
            if (step != null) { InputFrequencyStep_kHz = ReadDouble(step); }
            var points = root.Element("MeasurementPointsRange");
            if (points != null) { MeasurementPointsRange = ReadRange(points); }

            var rx = root.Element("Rx");
            // The null-conditional lookup covers both a missing Rx section and a missing child
            // element; either one leaves the value unchanged.
            if (rx?.Element("IntermediateFrequency_kHz") is XElement ifreq) { Rx.IntermediateFrequency_kHz = ReadDouble(ifreq); }

            var battery = root.Element("Battery");
            if (battery?.Element("Warning_percent") is XElement warn) { Battery.Warning_percent = ReadDouble(warn); }
            if (battery?.Element("Shutdown_percent") is XElement shut) { Battery.Shutdown_percent = ReadDouble(shut); }

            var refl = root.Element("Reflectometer");
            if (refl != null)
            {
                if (refl.Element("ADC") is XElement adc) { Reflectometer.ADC = ReadAdc(adc); }
                if (refl.Element("LoInjectionSide") is XElement side) { Reflectometer.LoInjectionSide = ReadSide(side); }
                // Every OslCalRange_kHz element is collected. The list replaces the current one
                // wholesale, and only when at least one is present, so ranges from an include are
                // replaced rather than merged.
                var ranges = refl.Elements("OslCalRange_kHz").Select(ReadRange).ToList();
                if (ranges.Count > 0) { Reflectometer.OslCalRanges_kHz = ranges; }
            }

            // Applies only when both Transometer and its CalRange_kHz child exist.
            if (root.Element("Transometer")?.Element("CalRange_kHz") is XElement cal) { Transometer.CalRange_kHz = ReadRange(cal); }

            ReadReceiver(root.Element("Spectrometer"), Spectrometer);
            ReadReceiver(root.Element("PimFinder"), PimFinder);
        }

        /// <summary>
        /// Shared by Spectrometer and PimFinder. A null element returns at once and leaves the
        /// section unchanged.
        /// </summary>
        private static void ReadReceiver(XElement element, ReceiverSection section)
        {
            if (element == null) { return; }
            if (element.Element("ADC") is XElement adc) { section.ADC = ReadAdc(adc); }
            if (element.Element("LoInjectionSide") is XElement side) { section.LoInjectionSide = ReadSide(side); }
            if (element.Element("RxLowThreshold_dBm") is XElement low) { section.RxLowThreshold_dBm = ReadDouble(low); }
            if (element.Element("RxHighThreshold_dBm") is XElement high) { section.RxHighThreshold_dBm = ReadDouble(high); }
        }

        /// <summary>
        /// Trims the text and parses it with the invariant culture, so "1.5" reads the same on any
        /// machine; text that is not a number throws.
        /// </summary>
        private static double ReadDouble(XElement e) => double.Parse(e.Value.Trim(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the start and end attributes. A missing attribute casts to null, and double.Parse
        /// then throws.
        /// </summary>
        private static Range ReadRange(XElement e) => new Range(
            double.Parse((string)e.Attribute("start"), CultureInfo.InvariantCulture),
            double.Parse((string)e.Attribute("end"), CultureInfo.InvariantCulture));

        /// <summary>
        /// Both attributes are parsed as bytes, so values outside 0 to 255 throw an
        /// OverflowException.
        /// </summary>
        private static AdcParams ReadAdc(XElement e) => new AdcParams(
            byte.Parse((string)e.Attribute("averageFactor"), CultureInfo.InvariantCulture),
            byte.Parse((string)e.Attribute("delaySamples"), CultureInfo.InvariantCulture));

        /// <summary>
        /// Enum.Parse is case-sensitive and matches member names, but it also accepts numeric text.
        /// </summary>
        private static LoInjectionSide ReadSide(XElement e) => (LoInjectionSide)Enum.Parse(typeof(LoInjectionSide), e.Value.Trim());
    }
}
