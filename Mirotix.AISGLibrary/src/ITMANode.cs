using System;

namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Configuration header layout returned by GetConfigurationHeader. Which struct comes back
    /// depends on the device's header format.
    /// </summary>
    public struct TMAConfigHeader20x : ITMAConfigHeader
    {
        public ushort StructureVersion;
        public uint PersonalityFormatID;
        public byte CurrentPersonality;
    }

    /// <summary>
    /// Header layout that carries only the structure version.
    /// </summary>
    public struct TMAConfigHeader100 : ITMAConfigHeader
    {
        public ushort StructureVersion;
    }

    /// <summary>
    /// Header layout that adds personality and bootloader format IDs to the structure version.
    /// </summary>
    public struct TMAConfigHeader300 : ITMAConfigHeader
    {
        public ushort StructureVersion;
        public uint PersonalityFormatID;
        public uint BootloaderFormatID;
    }

    /// <summary>
    /// Calibration point pairing an attenuator voltage in millivolts with a temperature in degrees
    /// Celsius, as returned by GetGainCalData.
    /// </summary>
    public struct TMAGainCalData
    {
        public ushort AttenuatorVoltage_mV;
        public double Temperature_degC;
    }

    /// <summary>
    /// Defines the interface for the TMA node.
    /// </summary>
    public interface ITMANode : IBaseNode
    {
        /// <summary>
        /// Enables the TMA's vendor command management for the AISG 2.0 protocol.
        /// </summary>
        void EnableVendorCommands();

        /// <summary>
        /// Disables the TMA's vendor command management for the AISG 2.0 protocol.
        /// </summary>
        void DisableVendorCommands();

        /// <summary>
        /// Gets the (optional) TMA configuration header. Use this to check for the presence
        /// of pre-2.0 TMA AISG commands and determine which formatID(s) are supported.
        /// </summary>
        ITMAConfigHeader GetConfigurationHeader();

        /// <summary>
        /// Reads the specified analog value from the TMA.
        /// </summary>
        /// <param name="analogValue">The analog value to read.</param>
        /// <returns>The Analog to Digital Converter (ADC) count for the specified analog value.</returns>
        int ReadAnalogValue(byte analogValue);

        /// <summary>
        /// Sets the base RET serial number.
        /// </summary>
        /// <param name="baseSerialNumber">The base RET serial number.</param>
        void SetSerialNumber(string baseSerialNumber);

        /// <summary>
        /// Sets the TMA model number.
        /// </summary>
        /// <param name="modelNumber">The model number.</param>
        void SetModelNumber(string modelNumber);

        /// <summary>
        /// Sets the hardware version string as displayed in the GetInfo command.
        /// </summary>
        /// <param name="hardwareVersion">The hardware version.</param>
        void SetHardwareVersion(string hardwareVersion);

        /// <summary>
        /// Sets the vendor code as displayed in the GetInfo command.
        /// </summary>
        /// <param name="vendorCode">The vendor code.</param>
        void SetVendorCode(string vendorCode);

        /// <summary>
        /// Sets the LNA count for the TMA. 1 = Primary LNA board only. 2 = Diversity LNA
        /// board included.
        /// </summary>
        /// <param name="lnaCount">The count.</param>
        void SetLNACount(byte lnaCount);

        /// <summary>
        /// Sets the LNA minimum and maximum frequencies in MHz.
        /// </summary>
        void SetLNAFrequencyBand(byte subunit, double rxFmin_MHz, double rxFmax_MHz, double txFmin_MHz, double txFmax_MHz);

        /// <summary>
        /// Sets the attenuator voltage in mV.
        /// </summary>
        void SetAttenuatorVoltage(byte subunit, ushort voltage_mV);

        /// <summary>
        /// Sets the temperature slope (gain_dB / temp_degC).
        /// </summary>
        void SetTempSlope(byte subunit, double slope);

        /// <summary>
        /// Gets the gain calibration data.
        /// </summary>
        TMAGainCalData GetGainCalData(byte subunit);

        /// <summary>
        /// Sets the fetFailOffset and bypassGain
        /// </summary>
        void SetGainProperties(byte subunit, double fetFailOffset_dB, double bypassGain_dB);

        /// <summary>
        /// Sets the gain range in dB.
        /// </summary>
        void SetGainRange(byte subunit, double min_dB, double max_dB, double resolution_dB);

        /// <summary>
        /// Sets the LNA board data (i.e. thresholds and handling).
        /// </summary>
        void SetLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent,
         byte twoFET_FailCurrent, byte hysteresis, byte oneFET_FailRetries, byte twoFET_FailRetries,
         byte _spare, ushort oneFET_FailTimeout, ushort twoFET_FailTimeout, ushort lna_SwitchOnDelay);

        /// <summary>
        /// Sets individual LNA board data (i.e. thresholds and handling).
        /// </summary>
        void SetIndividualLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent,
         byte twoFET_FailCurrent, byte hysteresis);

        /// <summary>
        /// This allows user to define which LNA board controls the corresponding RET subunit.
        /// The default value is 0 in which lna_SubunitMap identifies primary LNA.
        /// If any value is 0 for subunitCount number of lnaSubunits assume primary LNA.
        /// </summary>
        void SetLNASubunitMap(byte subunitCount, byte[] lnaSubunit);

        /// <summary>
        /// Gets the LNA subunit map.
        /// </summary>
        /// <returns>byte array where the user can display a map of LNA board controlling the corresponding RET subunits</returns>
        byte[] GetLNASubunitMap();

        /// <summary>
        /// Reads the specified number of bytes from the EEPROM at a given offset.
        /// </summary>
        byte[] ReadEEPROM(ushort offSet, byte length);

        /// <summary>
        /// Tests the I2C interface by performing a write of FF where the current contents are 0, a
        /// read and then restoring the contents to 0. If this fails at any point, the state is reported
        /// back as failure.
        /// </summary>
        bool TestI2CEEPROM(byte eepromAddress);

        /// <summary>
        /// Sets the gain in dB as determined by the device's actual calibration table.
        /// </summary>
        void SetGain(byte subunit, double gain_dB);

        /// <summary>
        /// Gets the gain in dB as determined by the device's calibration table.
        /// </summary>
        double GetGain(byte subunit);

        /// <summary>
        /// Sets the mode of all the sub-units to either normal or bypass.
        /// </summary>
        void SetMode(byte subunit, AISGTMAMode mode);

        /// <summary>
        /// Gets the current TMA mode type.
        /// </summary>
        AISGTMAMode GetMode(byte subunit);

        /// <summary>
        /// Write data to the TMA's active storage (EEPROM).
        /// </summary>
        void SetDeviceData(byte subunit, AISGDeviceDataField field, byte[] data);

        /// <summary>
        /// Read data from the TMA's active storage (EEPROM).
        /// </summary>
        byte[] GetDeviceData(byte subunit, AISGDeviceDataField field);

        /// <summary>
        /// Returns the firmware part number from a product.
        /// </summary>
        string GetFirmwarePartNumber();

        /// <summary>
        /// Sets the board part number for this product, e.g. KL818-0018-001-R3.
        /// </summary>
        void SetBoardPartNumber(string boardPartNumber);

        /// <summary>
        /// Returns the board part number from a product.
        /// </summary>
        string GetBoardPartNumber();

        /// <summary>
        /// Re-sets the XID for the connected node.
        /// </summary>
        void XID_Reset();
    }
}
