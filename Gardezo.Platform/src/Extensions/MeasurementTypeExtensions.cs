/*
 * Maps each measurement type to the base unit of its value axis and of its domain axis, so callers
 * can label or convert data without switching on types themselves; any type outside the listed
 * cases throws InvalidEnumArgumentException.
 */
using System.ComponentModel;
using Unit = Gardezo.Platform.Units.Unit;

namespace Gardezo.Platform.Extensions;

public static class MeasurementTypeExtensions
{
    /// <summary>
    /// DTF, ReturnLoss, CableLoss and Transmission values are ratios in dB, while Spectrum and the
    /// PIM-style types are absolute powers in dBm.
    /// </summary>
    public static Unit GetValueBaseUnit(this MeasurementType type) => type switch
    {
        MeasurementType.DTF   or MeasurementType.ReturnLoss   or MeasurementType.CableLoss   or MeasurementType.Transmission                              => Unit.dB,
        MeasurementType.Spectrum or MeasurementType.PIM or MeasurementType.SweptPIM or MeasurementType.DTP or MeasurementType.PIMFinder                  => Unit.dBm,
        _ => throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(MeasurementType))
    };

    /// <summary>
    /// DTF and DTP are plotted against distance in metres, and every other listed type is plotted
    /// against frequency in kHz.
    /// </summary>
    public static Unit GetDomainBaseUnit(this MeasurementType type) => type switch
    {
        MeasurementType.ReturnLoss or MeasurementType.CableLoss or MeasurementType.Spectrum or MeasurementType.Transmission or MeasurementType.PIM or MeasurementType.SweptPIM or MeasurementType.PIMFinder => Unit.kHz,
        MeasurementType.DTF or MeasurementType.DTP => Unit.m,
        _ => throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(MeasurementType))
    };
}
