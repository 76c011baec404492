using System;
using Mirotix.AISG.Library.Internal.Scheduler;

namespace Mirotix.AISG.Library
{
    /// <summary>
    /// The base interface of capabilities for an AISG Node.
    /// </summary>
    public interface IBaseNode : IScheduledCommunicationConsumer
    {
        /// <summary>
        /// The AISG protocol version supported by the AISG node. This value will be 0 until
        /// the node has been connected.
        /// </summary>
        AISGProtocolVersion ProtocolVersion { get; }

        /// <summary>
        /// The AISG address of the AISG node as specified by the AISG Unique ID store of
        /// the on-board EEPROM memory of the AISG node.
        /// </summary>
        byte Address { get; }  // Address as specified by the AISG Unique ID store

        /// <summary>
        /// The unique identifier of the AISG node as specified by the Unique ID store of
        /// the on-board EEPROM memory of the AISG node. The ID is 10 bytes in length
        /// </summary>
        /// <remarks>Each AISG node (RET or TMA) has an individual 10 byte long ID. The ID
        /// is programmed in at the factory and cannot be changed. Every node is guarenteed
        /// a unique ID.</remarks>
        byte[] UniqueID { get; }

        /// <summary>
        /// A displayable format of AISG node's UniqueID.
        /// </summary>
        string UniqueIDString { get; }

        /// <summary>
        /// The device type of the AISG node as specified by the Unique ID store of the on-board
        /// EEPROM memory of the AISG node.
        /// </summary>
        AISGDeviceType DeviceType { get; }

        /// <summary>
        /// The manufacturer's vendor code as specified by the Unique ID store of the on-board
        /// EEPROM memory of the AISG node. The vendor code is 3 bytes in length and the
        /// IANA_Enterprise_Number.
        /// </summary>
        string VendorCode { get; }

        /// <summary>
        /// The serial number of the AISG node as specified by the Unique ID store of the
        /// on-board of the EEPROM memory of the AISG node.
        /// </summary>
        string SerialNumber { get; }


        /// <summary>
        /// Connects to the AISG node.
        /// </summary>
        void Connect();

        /// <summary>
        /// Whether the AISG node has been connected successfully.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Disconnects fromm the AISG node.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Resets the AISG node.
        /// </summary>
        void ResetSoftware();

        /// <summary>
        /// Returns the AISG node information.
        /// </summary>
        AISGInfo GetInfo();

        /// <summary>
        /// Reads the user data by serial number when the AISG node is operating in 'Mapped Check'
        /// message check mode. The data was previously written via a call to WriteUserData. The
        /// user data is stored in EEPROM and is packed so that any bytes written correspond to
        /// the AISG node's internal memory.
        /// </summary>
        /// <param name="offSet">The data offset (index) within the user memory.</param>
        /// <param name="length">The number of bytes to read from the user memory (offset).</param>
        byte[] ReadUserData(UInt16 offSet, byte length);

        /// <summary>
        /// Writes the user data by serial number. In addition to setting the bytes, the
        /// internal flags for the bytes that have been changed within the offset range, 
        /// are set to x'01'. The user data flags are then transferred to EEPROM all at once.
        /// </summary>
        /// <param name="offSet">The data offset (index) within the AISG node user memory.</param>
        /// <param name="length">The number of bytes to write from the user memory (offset).</param>
        /// <param name="userData">The byte array to write to the user memory.</param>
        void WriteUserData(UInt16 offSet, byte length, byte[] userData);

        /// <summary>
        /// Uploads software to the AISG node from a specified file.
        /// </summary>
        void UploadSoftwareFromFile(String filename);

        /// <summary>
        /// Forcibly resets the AISG node when connected (Hardware).
        /// </summary>
        void ForceReset();

        /// <summary>
        /// An event that fires when a connection is successfully established.
        /// </summary>
        event EventHandler Connected;

        /// <summary>
        /// An event that fires when a connection is no longer present, either because a
        /// device has been disconnected or timed out.
        /// </summary>
        event EventHandler Disconnected;
    }
}
