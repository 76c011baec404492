/*
 * Bit mask parameter with ID 3 that keeps a byte array of any length. Value and RawData share one
 * reference without copying.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class DeviceScanBitMask : AISGUserParameterBase
	{
		private byte[] _Value;

		public DeviceScanBitMask()
			: base(AISGUserParameter.DeviceScanBitMask)
		{}

		/// <summary>
		/// The argument is stored as given, and a null value is kept as null.
		/// </summary>
		public DeviceScanBitMask(byte[] uniqueID)
			: base(AISGUserParameter.DeviceScanBitMask)
		{
			RawData = uniqueID;
		}

		public byte[] Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		internal override byte[] RawData
		{
			get { return _Value; }
			set { _Value = value; }
		}

		public override string ToString()
		{
			return "BitMask=" + AISGUtil.FormatDataAsHex(_Value);
		}
	}
}
