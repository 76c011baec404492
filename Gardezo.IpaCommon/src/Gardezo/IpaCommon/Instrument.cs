/*
 * Enumerations used across the instrument API: the instrument family, the IXA states read and
 * written by Set/GetIxaInstrumentState, transceiver selection, the ShutdownOptions value given to
 * Shutdown and ShuttingDown, the failure source reported by RlCheckFailed, and the notification
 * kind.
 */
namespace Gardezo.IpaCommon
{
    public enum InstrumentType
    {
        Ipa,
        Ita,
        Ixa
    }

    public enum IxaInstrumentState
    {
        Unknown,
        PimPort1,
        PimPort2,
        PimPort12,
        S11,
        S22,
        S21,
        S12,
        RtfPrimaryReceiverCal,
        RtfReferenceReceiverCal,
        RtfPhaseDetectorCal
    }

    public enum TransceiverId
    {
        Tr1,
        Tr2
    }

    public enum ShutdownOptions
    {
        Shutdown,
        Reboot,
        Stop
    }

    public enum RlFailureSource
    {
        Ipa,
        Rtf,
        DtpCal
    }

    public enum NotificationType
    {
        Error,
        Alarm,
        Message
    }
}
