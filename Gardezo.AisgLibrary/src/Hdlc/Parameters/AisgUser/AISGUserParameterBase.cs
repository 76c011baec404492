/*
 * Base for user parameters: each subclass passes its fixed enum member to the constructor, and ID
 * exposes it as the byte written and matched on the wire.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public abstract class AISGUserParameterBase : ParameterBase
	{
		/// <summary>
		/// The values are not in numeric order; the parser matches IDs in hex, so 20 is 0x14 and 21
		/// is 0x15.
		/// </summary>
		public enum AISGUserParameter : byte
		{
			UniqueIdentifier = 1,
			NodeAddress = 2,
			DeviceScanBitMask = 3,
			DeviceType = 4,
			AISG11ProtocolVersion = 9,
			AISG203GPPReleaseID = 5,
			AISG20VendorCode = 6,
			AISG20ResetDeviceCommand = 7,
			AISG20ProtocolVersion = 20,
			AISG20DeviceTypeSubstance = 21,
		}

		private AISGUserParameter _ID;

		/// <summary>
		/// Hide default constructor.
		/// </summary>
		protected AISGUserParameterBase(AISGUserParameter id)
		{
			_ID = id;
		}

		public override byte ID
		{
			get { return (byte)_ID; }
		}
	}
}
