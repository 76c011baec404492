using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient;

/// <summary>
/// Return-loss results saved and loaded as XML; the two point lists share one namespace so both
/// must stay in step with Load and Save.
/// </summary>
[Serializable]
public class StandardRlResult : Result
{
    #region Overrides of Result

    /// <inheritdoc />
    public override SweepType SweepType => SweepType.StandardRl;

    #endregion

    #region Properties

    /// <summary>
    /// Gets a list of return loss points using factory calibration.
    /// </summary>
    /// <remarks>This property is not set if factory calibration was not run.</remarks>
    [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/standard-rl-result")]
    public List<Point> FactoryCalibratedPoints { get; set; }

    /// <summary>
    /// Gets a list of return loss points using field calibration.
    /// </summary>
    /// <remarks>This property is not set if field calibration was not run.</remarks>
    [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/standard-rl-result")]
    public List<Point> FieldCalibratedPoints { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Load a previously saved result from a file.
    /// </summary>
    /// <param name="fileName">The file to load.</param>
    /// <returns>The loaded result.</returns>
    public static StandardRlResult Load(string fileName)
    {
        // The file stream is opened read-only and disposed once deserialization completes; a
        // missing file throws.
        using var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
        return Load(fileStream);
    }

    /// <summary>
    /// Loads a previously saved result from a stream.
    /// </summary>
    /// <param name="stream">The stream to load from.</param>
    /// <returns>The loaded result.</returns>
    public static StandardRlResult Load(Stream stream)
    {
        // The serializer type must be StandardRlResult so the root element matches what Save
        // produces.
        var xmlSerializer = new XmlSerializer(typeof(StandardRlResult));
        // A list that was absent when saved stays null after loading, so callers must check each
        // list before use.
        return (StandardRlResult)xmlSerializer.Deserialize(stream);
    }

    /// <summary>
    /// Save this result to a stream.
    /// </summary>
    /// <param name="stream">The stream to save to.</param>
    public override void Save(Stream stream)
    {
        // Null point lists are omitted from the output, which is how a calibration that did not
        // run shows up after a reload.
        var xmlSerializer = new XmlSerializer(typeof(StandardRlResult));
        xmlSerializer.Serialize(stream, this);
    }

    #endregion


    /// <summary>
    /// One return-loss reading; all values are XML attributes, so renaming a property changes the
    /// saved format.
    /// </summary>
    public class Point
    {
        [XmlAttribute] 
        public double Frequency_kHz { get; set; }
        [XmlAttribute] 
        public double Magnitude_dB { get; set; }
        [XmlAttribute] 
        public double Phase_deg { get; set; }
    }
}
