/*
 * Holds the system-wide settings as a tree of mutable property classes: general flags and a
 * reports folder, listening ports, and registries of front ends, transceivers, Rtf entries,
 * instruments and instrument groups. The registries are ConcurrentDictionary instances keyed by
 * string or integer. Their own add and lookup operations can run on separate threads, but the
 * objects stored in them are plain mutable classes with no locking of their own.
 */
using System.Collections.Concurrent;

namespace Gardezo.BpimCommon
{
    public class SystemConfiguration
    {
        public class PortConfiguration
        {
            /// <summary>
            /// These defaults apply when nothing else sets them: 80 for the web server, 8093 for
            /// the WebSocket server and 9000 for FastCGI.
            /// </summary>
            public int WebServer { get; set; } = 80;

            public int WebSocketServer { get; set; } = 8093;

            public int FastCgiServer { get; set; } = 9000;
        }

        public class FrontEnd
        {
            public string SerialNumber { get; set; }

            public string Model { get; set; }

            public uint BuildStandard { get; set; }

            public string Options { get; set; }

            public InstrumentType InstrumentType {  get; set; }

            public ModuleStatus Status { get; set; }
        }

        public class Transceiver
        {
            public string Model { get; set; }

            public uint BuildStandard { get; set; }

            public InstrumentType InstrumentType { get; set; }

            public ModuleStatus Status { get; set; }
        }

        public class Rtf
        {
            public string Model { get; set; }

            public ModuleStatus Status { get; set; }
        }

        public class Instrument
        {
            public string Name { get; set; }

            public string Model { get; set; }

            public uint BuildStandard { get; set; }

            public InstrumentType InstrumentType { get; set; }

            public string FrontEndDeviceId { get; set; }

            public string TransceiverSerialNumber { get; set; }

            public ModuleStatus Status { get; set; }

            public string CalibrationDate { get; set; }

            public string CalibrationDueDate { get; set; }

            public int? CalibrationEventId { get; set; }

            public string RtfSerialNumber { get; set; }

            /// <summary>
            /// Tests and SupportedRtfModels start as empty lists rather than null.
            /// </summary>
            public List<string> Tests { get; set; } = [];

            /// <summary>
            /// This defaults to true, unlike the other flags in Instrument, which start false.
            /// </summary>
            public bool IsAceSupported { get; set; } = true;

            public List<string> SupportedRtfModels { get; set; } = [];

            public string IpAddress { get; set; }

            public bool IsMultiIbaTestingSupported { get; set; }

            public string MultiIbaTestingExpiryDate { get; set; }

            public bool IsPartOfAGroup { get; set; }
        }

        public class InstrumentGroup
        {
           public string Name { get; set; }

            public InstrumentGroupMode GroupMode { get; set; }

            /// <summary>
            /// Instruments are referred to by integer id, the same key type as the Instruments
            /// dictionary, and nothing in this class checks that the ids exist there.
            /// </summary>
            public List<int> InstrumentIds { get; set; } = [];

            public List<string> Tests { get; set; } = [];

            public ModuleStatus Status { get; set; }
        }

        public class CustomFeature
        {
            public bool GalvorioPimFinder { get; set; }
        }

        public bool ReportsUseInstrumentFolders { get; set; }

        public bool EnableLogging { get; set; }

        public bool SendCrashReports { get; set; }

        public bool LowNoiseStandby { get; set; }

        public bool AutoStartInstrument {  get; set; }

        public bool MinimizeSystemTray { get; set; }

        public bool SupervisorMode {  get; set; }

        /// <summary>
        /// TxTimeout_s is an int with no initializer, so it is 0 unless set.
        /// </summary>
        public int TxTimeout_s {  get; set; }

        public bool EnableSimulatedInstruments {  get; set; }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string ReportsFolder { get; set; } = string.Empty;

        /// <summary>
        /// This is created eagerly, as are the dictionaries and CustomFeatures below, so a fresh
        /// SystemConfiguration has no null child objects.
        /// </summary>
        public PortConfiguration ServerPorts { get; set; } = new PortConfiguration();

        public ConcurrentDictionary<string, FrontEnd> FrontEnds { get; set; } = [];

        public ConcurrentDictionary<string, Transceiver> Transceivers { get; set; } = [];

        public ConcurrentDictionary<string, Rtf> Rtfs { get; set; } = [];

        public ConcurrentDictionary<int, Instrument> Instruments { get; set; } = [];

        public ConcurrentDictionary<int, InstrumentGroup> InstrumentGroups { get; set; } = [];

        public CustomFeature CustomFeatures { get; set; } = new CustomFeature();
    }
}
