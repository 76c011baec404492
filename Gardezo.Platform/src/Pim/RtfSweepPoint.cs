/*
 * One measured RTF sweep point. XmlSerializer writes every property as an XML attribute, so the
 * public setters and the implicit parameterless constructor must stay.
 */
using System.Xml.Serialization;

namespace Gardezo.Platform.Pim;

[Serializable]
public class RtfSweepPoint
{
    [XmlAttribute] public double Frequency_kHz { get; set; }
    [XmlAttribute] public RtfMode Mode { get; set; }
    [XmlAttribute] public double PrimaryPower_dBm { get; set; }
    [XmlAttribute] public double ReferencePower_dBm { get; set; }
    [XmlAttribute] public double AnalyserPower_dBm { get; set; }
    [XmlAttribute] public double Phase_deg { get; set; }
    [XmlAttribute] public double RefCoMagnitude_dB { get; set; }
    [XmlAttribute] public double RefCoPhase_deg { get; set; }
}
