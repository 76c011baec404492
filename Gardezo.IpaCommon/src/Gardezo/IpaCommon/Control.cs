using System;
using Gardezo.PimPalClient;

namespace Gardezo.IpaCommon
{
    /// <summary>
    /// High level control mode of the IPA device
    /// </summary>
    public enum ControlMode
    {
        /// <summary>
        /// Shutdown is value 0, so a default ControlMode is Shutdown.
        /// </summary>
        Shutdown,
        Manual,
        Pulse,
        Sweeper
    }

    /// <summary>
    /// Configuration options for the Monitor RF port
    /// </summary>
    public enum MonitorPortMode
    {
        Off,
        Out,
        In
    }

    /// <summary>
    /// Location of the band switch for selecting the PIM frequency range per TR
    /// </summary>
    public enum BandSwitchPostion
    {
        None,
        One,
        Two
    }

    /// <summary>
    /// Reasons why the transmitters may be disabled
    /// </summary>
    [Flags]
    public enum Disablement
    {
        /// <summary>
        /// Flag values are distinct bits so several reasons can be combined; None (zero) means no
        /// reason is set.
        /// </summary>
        None = 0x0000,
        DtpMode = 0x0001,
        SleepMode = 0x0002,
        IsoTempAlarm = 0x0004,
        BattCapacityAlarm = 0x0008,
        /// <summary>
        /// A new reason needs the next unused bit, 0x0020, or it will overlap an existing flag.
        /// </summary>
        BattRfDisabledAlarm = 0x0010,
    }
}
