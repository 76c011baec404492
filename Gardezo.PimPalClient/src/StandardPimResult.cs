using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient;

/// <summary>
/// Encapsulates the data collected during a standard (non-advanced) PIM test.
/// </summary>
[Serializable]
public class StandardPimResult : Result
{
    #region Overrides of Result

    /// <inheritdoc />
    public override SweepType SweepType => SweepType.StandardPim;

    #endregion

    #region Properties

    /// <summary>
    /// All collected results, sorted by TX1 then TX2.
    /// </summary>
    [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/standard-pim-result")]
    public List<Point> Points { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Load a previously saved result from a file.
    /// </summary>
    /// <param name="fileName">The file to load.</param>
    /// <returns>The loaded result.</returns>
    public static StandardPimResult Load(string fileName)
    {
        // The stream is disposed when this method returns, so deserialization must finish inside
        // the call; a missing file throws rather than returning null.
        using var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
        return Load(fileStream);
    }

    /// <summary>
    /// Loads a previously saved result from a stream.
    /// </summary>
    /// <param name="stream">The stream to load from.</param>
    /// <returns>The loaded result.</returns>
    public static StandardPimResult Load(Stream stream)
    {
        // A new serializer is built per call; the type passed must be StandardPimResult itself so
        // the root element and the Points namespace match what Save writes.
        var xmlSerializer = new XmlSerializer(typeof(StandardPimResult));
        // Malformed XML or a root of another type throws InvalidOperationException instead of
        // returning null, so callers get either a full result or an exception.
        return (StandardPimResult)xmlSerializer.Deserialize(stream);
    }

    /// <summary>
    /// Save this result to a stream.
    /// </summary>
    /// <param name="stream">The stream to save to.</param>
    public override void Save(Stream stream)
    {
        // Uses the same type as Load; serializing through a base-typed serializer would change the
        // root element and break loading with this class.
        var xmlSerializer = new XmlSerializer(typeof(StandardPimResult));
        // Writes at the current stream position and leaves the stream open, so the caller owns
        // positioning, flushing and disposal.
        xmlSerializer.Serialize(stream, this);
    }

    #endregion

    /// <summary>
    /// All results for a specified TX1/2 frequency set.
    /// </summary>
    public class Point
    {
        #region Properties

        /// <summary>
        /// TX1 frequency.
        /// </summary>
        [XmlAttribute]
        public double Tx1Frequency_kHz { get; set; }

        /// <summary>
        /// TX2 frequency.
        /// </summary>
        [XmlAttribute]
        public double Tx2Frequency_kHz { get; set; }

        /// <summary>
        /// The product frequency in terms of this point's TX1/2 frequencies.
        /// </summary>
        [XmlAttribute]
        public string Product { get; set; }

        /// <summary>
        /// All power levels measured, ordered in descending order (most powerful to least powerful).
        /// </summary>
        public List<PowerLevel> PowerLevels { get; set; }

        #endregion
    }

    /// <summary>
    /// All samples collected at a transmitter power level.
    /// </summary>
    public class PowerLevel
    {
        #region Properties

        /// <summary>
        /// The requested transmit power this sample.
        /// </summary>
        [XmlAttribute]
        public double TxPowerSetpoint_dBm { get; set; }

        /// <summary>
        /// All data collected at this power level.
        /// </summary>
        public List<Sample> Samples { get; set; }

        #endregion
    }

    /// <summary>
    /// All readings collected at a specified TX power for a TX1/2 frequency set.
    /// </summary>
    public class Sample
    {
        #region Properties

        /// <summary>
        /// The local time this sample was taken.
        /// </summary>
        [XmlAttribute]
        public DateTime Time { get; set; }

        /// <summary>
        /// The temperature measured when this sample was taken.
        /// </summary>
        [XmlAttribute]
        public double Temperature_c { get; set; }

        #region Measured values

        /// <summary>
        /// Measured TX1 power.
        /// </summary>
        [XmlAttribute]
        public double Tx1Power_dBm { get; set; }

        /// <summary>
        /// Measured TX2 power.
        /// </summary>
        [XmlAttribute]
        public double Tx2Power_dBm { get; set; }

        /// <summary>
        /// Measured RX power.
        /// </summary>
        [XmlAttribute]
        public double RxPower_dBm { get; set; }

        #endregion
        #endregion
    }
}
