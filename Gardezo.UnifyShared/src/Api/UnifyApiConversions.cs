/*
 * Maps the app's enums and models onto the UnifyApi protocol types and, for some enums, back
 * again, as extension methods. Most enum conversions fall through to ByName, which matches members
 * by their exact name. The hand-written switches in front of it fold app members the protocol
 * lacks into the nearest protocol member, so those conversions are one way, and a round trip can
 * come back as a different member. Model conversions build new protocol objects field by field,
 * using the enum conversions for their typed fields, so one failing enum conversion fails the
 * whole object. A few string and array helpers share the class.
 */
using System;
using System.Linq;
using Gardezo.Platform.Plots;
using Gardezo.UnifyShared.Models;
using UApi = Gardezo.UnifyApi;
using PlatformUnit = Gardezo.Platform.Units.Unit;
using PlatformUnitCategory = Gardezo.Platform.Units.UnitCategory;
using PlatformMeasurementType = Gardezo.Platform.MeasurementType;
using ProtoManConnectionType = Gardezo.Platform.ProtoMan.ConnectionType;
using ReportOrientation = Gardezo.Report.Version2.Orientation;

namespace Gardezo.UnifyShared.Api
{
    /// <summary>
    /// Conversions between the app's models and the UnifyApi protocol types that UnifyApiServer
    /// sends and receives. Enums that share member names convert by name; a value the other side
    /// has no name for throws ArgumentException.
    /// </summary>
    public static class UnifyApiConversions
    {
        /// <summary>
        /// Goes through the member's text: the source value's name is parsed as a name of TTo, so
        /// the two enums need not share numeric values, only spellings. Example:
        /// Enums.Trigger.AllSingle becomes the text AllSingle and then UApi.TriggerMode.AllSingle.
        /// </summary>
        private static TTo ByName<TFrom, TTo>(TFrom value) where TFrom : struct, Enum where TTo : struct, Enum
        {
            // The IsDefined check rejects any parse that lands on no named member of TTo, such as
            // a number.
            if (Enum.TryParse<TTo>(value.ToString(), out var result) && Enum.IsDefined(typeof(TTo), result))
                return result;
            throw new ArgumentException($"{typeof(TFrom).Name}.{value} has no {typeof(TTo).FullName} equivalent");
        }

        /// <summary>
        /// Units go by name in both directions, so a unit added to one enum and not the other still
        /// compiles but throws at run time when it is converted.
        /// </summary>
        public static UApi.Unit ToUnifyApi(this PlatformUnit unit) => ByName<PlatformUnit, UApi.Unit>(unit);

        public static PlatformUnit FromUnifyApi(this UApi.Unit unit) => ByName<UApi.Unit, PlatformUnit>(unit);

        public static UApi.UnitCategory ToUnifyApi(this PlatformUnitCategory category) => ByName<PlatformUnitCategory, UApi.UnitCategory>(category);

        public static UApi.LimitType ToUnifyApi(this LimitType type) => ByName<LimitType, UApi.LimitType>(type);

        public static LimitType FromUnifyApi(this UApi.LimitType type) => ByName<UApi.LimitType, LimitType>(type);

        /// <summary>
        /// Swept PIM is reported as PIM: the protocol has one PIM type, the time mode tells them apart.
        /// </summary>
        public static UApi.MeasurementType ToUnifyApi(this PlatformMeasurementType type) =>
            type == PlatformMeasurementType.SweptPIM ? UApi.MeasurementType.PIM : ByName<PlatformMeasurementType, UApi.MeasurementType>(type);

        /// <summary>
        /// The return trip is by name only, so a SweptPIM sent out as PIM comes back as the
        /// platform member named PIM, not as SweptPIM.
        /// </summary>
        public static PlatformMeasurementType FromUnifyApi(this UApi.MeasurementType type) => ByName<UApi.MeasurementType, PlatformMeasurementType>(type);

        public static UApi.Orientation ToUnifyApi(this ReportOrientation orientation) => ByName<ReportOrientation, UApi.Orientation>(orientation);

        public static ReportOrientation FromUnifyApi(this UApi.Orientation orientation) => ByName<UApi.Orientation, ReportOrientation>(orientation);

        /// <summary>
        /// Continuous is sent as AllContinuous and TraceHold as AllSingle.
        /// </summary>
        public static UApi.TriggerMode ToUnifyApi(this Enums.Trigger trigger)
        {
            // Two app triggers the protocol has no names for are folded in first; every other
            // trigger must match a TriggerMode name, or ByName throws.
            switch (trigger)
            {
                case Enums.Trigger.Continuous: return UApi.TriggerMode.AllContinuous;
                case Enums.Trigger.TraceHold: return UApi.TriggerMode.AllSingle;
                default: return ByName<Enums.Trigger, UApi.TriggerMode>(trigger);
            }
        }

        /// <summary>
        /// By name only, so TriggerMode.AllContinuous comes back as Trigger.AllContinuous; a
        /// Continuous or TraceHold trigger does not survive a round trip.
        /// </summary>
        public static Enums.Trigger FromUnifyApi(this UApi.TriggerMode trigger) => ByName<UApi.TriggerMode, Enums.Trigger>(trigger);

        /// <summary>
        /// An iWA is reported as an iVA, the analyser family it belongs to.
        /// </summary>
        public static UApi.InstrumentType ToUnifyApi(this Enums.InstrumentType type) =>
            type == Enums.InstrumentType.IWA ? UApi.InstrumentType.IVA : ByName<Enums.InstrumentType, UApi.InstrumentType>(type);

        /// <summary>
        /// DTPSweep and DTP both go out as DTP, and TRANSOMETER and BANDWIDTH go out under their
        /// protocol names; the other members (None, OSL, DTP, Transmission, ChannelPower, PimPal)
        /// go by name.
        /// </summary>
        public static UApi.CalibrationType ToUnifyApi(this Enums.CalibrationType type)
        {
            switch (type)
            {
                case Enums.CalibrationType.DTPSweep: return UApi.CalibrationType.DTP;
                case Enums.CalibrationType.TRANSOMETER: return UApi.CalibrationType.Transmission;
                case Enums.CalibrationType.BANDWIDTH: return UApi.CalibrationType.ChannelPower;
                default: return ByName<Enums.CalibrationType, UApi.CalibrationType>(type);
            }
        }

        /// <summary>
        /// Unlike the conversions that use ByName, this one never throws: any status not listed,
        /// including one added later, is reported as NotCalibrated.
        /// </summary>
        public static UApi.CalStatus ToUnifyApi(this Gardezo.CaaCommon.CalStatus status)
        {
            switch (status)
            {
                case Gardezo.CaaCommon.CalStatus.Valid: return UApi.CalStatus.Calibrated;
                case Gardezo.CaaCommon.CalStatus.Expired: return UApi.CalStatus.Expired;
                case Gardezo.CaaCommon.CalStatus.Invalid: return UApi.CalStatus.TimeInvalid;
                case Gardezo.CaaCommon.CalStatus.CalibratingVerify: return UApi.CalStatus.TempInvalid;
                default: return UApi.CalStatus.NotCalibrated;
            }
        }

        /// <summary>
        /// Max and Min search the entire trace; the local peak and valley search near the target.
        /// </summary>
        public static UApi.MarkerType ToUnifyApi(this MarkerType type, out UApi.MarkerSearchType? searchType)
        {
            // Only the four search types set this; Absolute and the default case leave it null, so
            // a caller can tell a search marker from a fixed one.
            searchType = null;
            switch (type)
            {
                case MarkerType.Max: searchType = UApi.MarkerSearchType.EntireTrace; return UApi.MarkerType.Peak;
                case MarkerType.Min: searchType = UApi.MarkerSearchType.EntireTrace; return UApi.MarkerType.Valley;
                case MarkerType.LocalMax: searchType = UApi.MarkerSearchType.NearestToTarget; return UApi.MarkerType.Peak;
                case MarkerType.LocalMin: searchType = UApi.MarkerSearchType.NearestToTarget; return UApi.MarkerType.Valley;
                case MarkerType.Absolute: return UApi.MarkerType.Absolute;
                // Every other marker type, present or future, is sent as a Value marker.
                default: return UApi.MarkerType.Value;
            }
        }

        public static MarkerType FromUnifyApi(this UApi.MarkerType type, UApi.MarkerSearchType? searchType = null)
        {
            // A null or an EntireTrace search type both give the whole-trace Max or Min; only
            // NearestToTarget gives the local kind, which reverses the mapping in ToUnifyApi.
            bool local = searchType == UApi.MarkerSearchType.NearestToTarget;
            switch (type)
            {
                case UApi.MarkerType.Peak: return local ? MarkerType.LocalMax : MarkerType.Max;
                case UApi.MarkerType.Valley: return local ? MarkerType.LocalMin : MarkerType.Min;
                case UApi.MarkerType.Absolute: return MarkerType.Absolute;
                default: return MarkerType.Value;
            }
        }

        /// <summary>
        /// Reading Value on a null type throws InvalidOperationException, so callers must pass a
        /// type that is set.
        /// </summary>
        public static MarkerType FromUnifyApi(this UApi.MarkerType? type, UApi.MarkerSearchType? searchType = null) => type.Value.FromUnifyApi(searchType);

        /// <summary>
        /// FromRgb gives an opaque color built from the red, green and blue channels alone.
        /// </summary>
        public static OxyPlot.OxyColor PlatformFromUnifyApi(this UApi.Color color) => OxyPlot.OxyColor.FromRgb(color.R, color.G, color.B);

        /// <summary>
        /// An infinite X span is sent as a null XRange with UseXRange false; otherwise X1 to X2
        /// becomes the range. Only Y1 is sent as the level.
        /// </summary>
        public static UApi.Limit ToUnifyApi(this Limit limit) => new UApi.Limit
        {
            Id = limit.Id,
            Name = limit.Label,
            XRange = limit.IsInfiniteX ? null : new UApi.Range { Start = limit.X1, End = limit.X2 },
            Y = limit.Y1,
            Ripple = limit.Ripple,
            Tolerance = limit.Tolerance,
            Type = limit.Type.ToUnifyApi(),
            MeasurementType = limit.MeasurementType.ToUnifyApi(),
            XUnit = limit.XUnit.ToUnifyApi(),
            YUnit = limit.YUnit.ToUnifyApi(),
            UseXRange = !limit.IsInfiniteX,
        };

        /// <summary>
        /// Minimum and Maximum are copied into new points only when they have values, so a result
        /// without them sends null rather than a zero point.
        /// </summary>
        public static UApi.LimitResult ToUnifyApi(this LimitResult result) => new UApi.LimitResult
        {
            LimitId = result.Definition.Id,
            Minimum = result.Minimum.HasValue ? new UApi.Point { X = result.Minimum.Value.X, Y = result.Minimum.Value.Y } : null,
            Maximum = result.Maximum.HasValue ? new UApi.Point { X = result.Maximum.Value.X, Y = result.Maximum.Value.Y } : null,
            Average = result.Average,
            Pass = result.IsPassing,
            Valid = result.IsValid,
        };

        /// <summary>
        /// Both Bluetooth kinds are reported as Bluetooth, and any connection type not listed is
        /// sent as WiFi, so this conversion never throws.
        /// </summary>
        public static UApi.ConnectionType ToUnifyApi(this ProtoManConnectionType type)
        {
            switch (type)
            {
                case ProtoManConnectionType.Usb: return UApi.ConnectionType.USB;
                case ProtoManConnectionType.Bluetooth:
                case ProtoManConnectionType.BluetoothLowEnergy: return UApi.ConnectionType.Bluetooth;
                case ProtoManConnectionType.Simulation: return UApi.ConnectionType.Simulation;
                default: return UApi.ConnectionType.WiFi;
            }
        }

        /// <summary>
        /// Failed is sent as Disconnected; Disconnected, Disconnecting, Connecting and Connected go
        /// by name.
        /// </summary>
        public static UApi.DeviceState ToUnifyApi(this Enums.DeviceState state) =>
            state == Enums.DeviceState.Failed ? UApi.DeviceState.Disconnected : ByName<Enums.DeviceState, UApi.DeviceState>(state);

        /// <summary>
        /// Each missing battery threshold and a missing on-time become 0, and the integer casts
        /// drop any fraction, e.g. a level of 87.9 is sent as 87. CalibrationStatus stays null when
        /// the device has no single-port cal status.
        /// </summary>
        public static UApi.Device ToUnifyApi(this DeviceModel device) => new UApi.Device
        {
            InstrumentType = device.InstrumentType.ToUnifyApi(),
            InstrumentModel = device.InstrumentModel,
            SerialNumber = device.Identifier,
            ConnectionType = device.ConnectionType.ToUnifyApi(),
            State = device.State.ToUnifyApi(),
            CalibrationDate = device.CalibrationDate,
            CalibrationDueDate = device.CalibrationDueDate,
            CalibrationStatus = device.SinglePortCalCollectionStatus?.ToUnifyApi(),
            Charging = device.Charging,
            FirmwareVersion = device.FirmwareVersion,
            Battery = new UApi.Battery
            {
                Level = (int)device.BatteryPercentage,
                WarningLevel = (int)(device.BatteryWarningPercentage ?? 0),
                RFDisabledLevel = (int)(device.BatteryRFDisabledPercentage ?? 0),
                ShutdownLevel = (int)(device.BatteryShutdownPercentage ?? 0),
            },
            UnitOnTime_s = device.UnitOnTime_s ?? 0,
        };

        /// <summary>
        /// The filter drops SweptPIM, which would otherwise repeat PIM, and every type whose name
        /// the protocol lacks, so the measurement-type conversion that follows cannot throw. Each
        /// band dictionary entry becomes one band named by its key, with its ranges copied into new
        /// protocol ranges.
        /// </summary>
        public static UApi.Instrument ToUnifyApi(this Instrument instrument) => new UApi.Instrument
        {
            Type = instrument.Type.ToUnifyApi(),
            Model = instrument.Model,
            MeasurementTypes = instrument.MeasurementTypes
                .Where(t => t != PlatformMeasurementType.SweptPIM && Enum.IsDefined(typeof(UApi.MeasurementType), t.ToString()))
                .Select(t => t.ToUnifyApi()).ToList(),
            RxBands = instrument.RxBands.Select(b => new UApi.RxBand
            {
                Name = b.Key,
                FrequencyRange_kHz = new UApi.Range { Start = b.Value.FrequencyRange_kHz.Start, End = b.Value.FrequencyRange_kHz.End },
            }).ToList(),
            TxBands = instrument.TxBands.Select(b => new UApi.TxBand
            {
                Name = b.Key,
                FrequencyRange1_kHz = new UApi.Range { Start = b.Value.FrequencyRange1_kHz.Start, End = b.Value.FrequencyRange1_kHz.End },
                FrequencyRange2_kHz = new UApi.Range { Start = b.Value.FrequencyRange2_kHz.Start, End = b.Value.FrequencyRange2_kHz.End },
            }).ToList(),
            FrequencyResolution_kHz = instrument.FrequencyResolution_kHz,
        };
            /// <summary>
            /// A marker that is not valid reports its Id with null X and Y.
            /// </summary>
            public static UApi.MarkerResult GetMarkerResult(this MarkerModel marker) => new UApi.MarkerResult
        {
            MarkerId = marker.Id,
            X = marker.IsValid ? marker.X : null,
            Y = marker.IsValid ? marker.Y : null,
        };

        /// <summary>
        /// The lowest frequency the trace sweeps, from whichever of its ranges are given; null when none is.
        /// </summary>
        public static double? MinFrequency_kHz(this UApi.Trace trace) =>
            new[] { trace.FrequencyRange_kHz, trace.RxFrequencyRange_kHz, trace.Tx1FrequencyRange_kHz, trace.Tx2FrequencyRange_kHz }
                .Where(r => r?.Start != null).Select(r => r.Start).Min();

        /// <summary>
        /// The highest frequency the trace sweeps, from whichever of its ranges are given; null when none is.
        /// </summary>
        public static double? MaxFrequency_kHz(this UApi.Trace trace) =>
            new[] { trace.FrequencyRange_kHz, trace.RxFrequencyRange_kHz, trace.Tx1FrequencyRange_kHz, trace.Tx2FrequencyRange_kHz }
                .Where(r => r?.End != null).Select(r => r.End).Max();

        /// <summary>
        /// Both lookups below take the first matching entry, so image/jpeg maps back to .jpg, not
        /// .jpeg. ToExtension drops any parameters after a semicolon before matching. A null or
        /// unmatched lookup falls back to an empty string or to application/octet-stream.
        /// </summary>
        private static readonly (string Extension, string ContentType)[] ContentTypes =
        {
            (".png", "image/png"), (".jpg", "image/jpeg"), (".jpeg", "image/jpeg"), (".gif", "image/gif"),
            (".bmp", "image/bmp"), (".pdf", "application/pdf"), (".zip", "application/zip"), (".csv", "text/csv"),
        };

        /// <summary>
        /// The file extension (with its dot) for a content-type header; empty when unknown.
        /// </summary>
        public static string ToExtension(this string contentType) =>
            ContentTypes.FirstOrDefault(c => string.Equals(c.ContentType, contentType?.Split(';')[0].Trim(), StringComparison.OrdinalIgnoreCase)).Extension ?? "";

        /// <summary>
        /// The content-type header for a file extension (with or without its dot).
        /// </summary>
        public static string ToContentType(this string extension) =>
            ContentTypes.FirstOrDefault(c => string.Equals(c.Extension, "." + extension?.TrimStart('.'), StringComparison.OrdinalIgnoreCase)).ContentType ?? "application/octet-stream";

        /// <summary>
        /// Sets every element of the array to the value.
        /// </summary>
        public static void Init<T>(this T[] array, T value) => Array.Fill(array, value);
    }
}
