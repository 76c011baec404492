/*
 * Declares the server's enumerations for instrument, measurement, mode, module, notification,
 * sweep, server state and use. No member has an explicit value, so each member's underlying int is
 * its position counted from zero. The first member of each enum (Stopped, BPIM, PIM, Time and so
 * on) is therefore what an unassigned field of that type holds.
 */
namespace Gardezo.BPIM
{
    public enum InstrumentStatus
    {
        Stopped,
        Paused,
        Running
    }

    public enum InstrumentType
    {
        BPIM,
        IQA,
        IBA,
        SIMULATED,
        Trace,
        Benchtop
    }

    public enum MeasurementType
    {
        PIM,
        RL,
        Spectrum,
        DTP
    }

    public enum ModeID
    {
        Time,
        PIM,
        RTF,
        SpectrumMonitor,
        RealTime
    }

    public enum ModuleStatus
    {
        NotConnected,
        NoPower,
        Uncalibrated,
        InUse,
        Available,
        Powered
    }

    public enum NotificationType
    {
        Error,
        Alarm,
        Message
    }

    public enum RTFSweepState
    {
        Idle,
        Calibration,
        RL,
        DTP
    }

    public enum ServerStatus
    {
        Stopped,
        Stopping,
        Starting,
        Running
    }

    public enum Use
    {
        Engineering,
        Production,
        Factory,
        TestEquipment,
        Evaluation,
        Development,
        Lab
    }
}
