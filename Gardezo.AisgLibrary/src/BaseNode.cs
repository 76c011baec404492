/*
 * Public contracts for AISG nodes. A base interface covers identity, connection, software reset,
 * info, user data and software upload. Three interfaces extend it for single-antenna RET,
 * multi-antenna RET and TMA devices. Through IScheduledCommunicationConsumer, every node also
 * exposes the frame-exchange members: next frame to send, frame received, receive timeout and
 * invalid frame. Small enums name port types and frame direction. Plain structs carry TMA gain
 * calibration data and the versioned configuration headers.
 */
using System;
using Gardezo.AisgLibrary.Internal.Scheduler;

namespace Gardezo.AisgLibrary
{
    public enum DevicePortType
    {
        Serial,
        USB,
        None,
        Modem
    };

    /// <summary>
    /// Unknown is the first member, so a default-initialised value of this type is Unknown.
    /// </summary>
    public enum CommunicationDirection
    {
        Unknown,
        Transmit,
        Receive
    };

    public interface IBaseNode : IScheduledCommunicationConsumer
    {
        AISGProtocolVersion ProtocolVersion { get; }
        byte Address { get; }

        byte[] UniqueID { get; }
        string UniqueIDString { get; }
        AISGDeviceType DeviceType { get; }

        string VendorCode { get; }
        string SerialNumber { get; }

        void Connect();
        bool IsConnected { get; }
        void Disconnect();

        void ResetSoftware();

        AISGInfo GetInfo();

        /// <summary>
        /// Length is a byte, so one call covers at most 255 bytes. The 16-bit offset reaches up to
        /// 65535.
        /// </summary>
        byte[] ReadUserData(UInt16 offSet, byte length);
        void WriteUserData(UInt16 offSet, byte length, byte[] userData);
        void UploadSoftwareFromFile(string filename);
        void ForceReset();

        event EventHandler Connected;
        event EventHandler Disconnected;
    }

    /// <summary>
    /// Listing IScheduledCommunicationConsumer again has no effect, because IBaseNode already
    /// inherits it. The same holds for the two interfaces below.
    /// </summary>
    public interface IRETNode : IBaseNode, IScheduledCommunicationConsumer
    {
        void SetTilt(double tilt_deg);
        double GetTilt();
        void SetDeviceData(AISGDeviceDataField field, byte[] data);
        byte[] GetDeviceData(AISGDeviceDataField field);
        byte[] PerformSelfTest();
        void Calibrate();
    }

    /// <summary>
    /// Per-antenna calls take the antenna as a byte, while GetNumberOfAntennas returns a 16-bit
    /// count.
    /// </summary>
    public interface IRETMANode : IBaseNode, IScheduledCommunicationConsumer
    {
        UInt16 GetNumberOfAntennas();

        void SetTilt(byte antenna, double tilt_deg);
        double GetTilt(byte antenna);

        void SetDeviceData(byte antenna, AISGDeviceDataField field, byte[] data);
        byte[] GetDeviceData(byte antenna, AISGDeviceDataField field);
    }

    /// <summary>
    /// Most members address one subunit by a byte index. The LNA subunit map is set from a count
    /// plus an array and read back as an array.
    /// </summary>
    public interface ITMANode : IBaseNode, IScheduledCommunicationConsumer
    {
        void EnableVendorCommands();
        void DisableVendorCommands();
        ITMAConfigHeader GetConfigurationHeader();
        int ReadAnalogValue(byte analogValue);
        void SetSerialNumber(string baseSerialNumber);
        void SetModelNumber(string modelNumber);
        void SetHardwareVersion(string hardwareVersion);
        void SetVendorCode(string vendorCode);
        void SetLNACount(byte lnaCount);
        void SetLNAFrequencyBand(byte subunit, double rxFmin_MHz, double rxFmax_MHz, double txFmin_MHz, double txFmax_MHz);
        void SetAttenuatorVoltage(byte subunit, ushort voltage_mV);
        void SetTempSlope(byte subunit, double slope);
        TMAGainCalData GetGainCalData(byte subunit);
        void SetGainProperties(byte subunit, double fetFailOffset_dB, double bypassGain_dB);
        void SetGainRange(byte subunit, double min_dB, double max_dB, double resolution_dB);
        /// <summary>
        /// The arguments are eight byte fields followed by three ushort fields.
        /// SetIndividualLNABoardData takes only the first five of those bytes.
        /// </summary>
        void SetLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent, byte twoFET_FailCurrent, byte hysteresis, byte oneFET_FailRetries, byte twoFET_FailRetries, byte _spare, ushort oneFET_FailTimeout, ushort twoFET_FailTimeout, ushort lna_SwitchOnDelay);
        void SetIndividualLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent, byte twoFET_FailCurrent, byte hysteresis);
        void SetLNASubunitMap(byte subunitCount, byte[] lnaSubunit);
        byte[] GetLNASubunitMap();
        byte[] ReadEEPROM(ushort offSet, byte length);
        bool TestI2CEEPROM(byte eepromAddress);
        void SetGain(byte subunit, double gain_dB);
        double GetGain(byte subunit);
        void SetMode(byte subunit, AISGTMAMode mode);
        AISGTMAMode GetMode(byte subunit);
        void SetDeviceData(byte subunit, AISGDeviceDataField field, byte[] data);
        byte[] GetDeviceData(byte subunit, AISGDeviceDataField field);
        string GetFirmwarePartNumber();
        void SetBoardPartNumber(string boardPartNumber);
        string GetBoardPartNumber();
        void XID_Reset();
    }

    /// <summary>
    /// Result type of GetGainCalData. The voltage is an unsigned 16-bit millivolt count, so it
    /// ranges from 0 to 65535 mV.
    /// </summary>
    public struct TMAGainCalData
    {
        public ushort AttenuatorVoltage_mV;
        public double Temperature_degC;
    }

    /// <summary>
    /// Each header variant begins with a 16-bit StructureVersion. 20x adds a personality format ID
    /// and a current-personality byte, 300 adds personality and bootloader format IDs, and 100
    /// holds the version only.
    /// </summary>
    public struct TMAConfigHeader20x : ITMAConfigHeader
    {
        public UInt16 StructureVersion;
        public UInt32 PersonalityFormatID;
        public byte CurrentPersonality;
    }
    public struct TMAConfigHeader100 : ITMAConfigHeader
    {
        public UInt16 StructureVersion;
    }
    public struct TMAConfigHeader300 : ITMAConfigHeader
    {
        public UInt16 StructureVersion;
        public UInt32 PersonalityFormatID;
        public UInt32 BootloaderFormatID;
    }
}
