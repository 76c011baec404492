/*
 * Holds the one-byte protocol version parameter with ID 20. The parser builds it from raw bytes
 * through the internal constructor, and RawData always turns it back into exactly one byte.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class AISG20ProtocolVersion : AISGUserParameterBase
	{
		private byte _Value;

		public AISG20ProtocolVersion()
			: base(AISGUserParameter.AISG20ProtocolVersion)
		{}

		public AISG20ProtocolVersion(byte version)
			: base(AISGUserParameter.AISG20ProtocolVersion)
		{
			_Value = version;
		}

		internal AISG20ProtocolVersion(byte[] rawData)
			: base(AISGUserParameter.AISG20ProtocolVersion)
		{
			RawData = rawData;
		}

		public byte Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		internal override byte[] RawData
		{
			get { return new byte[] { _Value }; }
			// The value resets to 0 first, so null input or any length other than one, such as two
			// bytes, leaves 0.
			set
			{
				_Value = 0;
				if (value != null && value.Length == 1)
					_Value = value[0];
			}
		}

		public override string ToString()
		{
			return "AISG2.0ProtocolVersion=" + _Value.ToString();
		}
	}
}
