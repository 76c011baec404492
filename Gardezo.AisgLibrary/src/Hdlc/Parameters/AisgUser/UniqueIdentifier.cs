/*
 * Unique identifier parameter with ID 1 that keeps its byte array as given. Value and RawData
 * share the same reference.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class UniqueIdentifier : AISGUserParameterBase
	{
		private byte[] _Value;

		public UniqueIdentifier()
			: base(AISGUserParameter.UniqueIdentifier)
		{}

		public UniqueIdentifier(byte[] uniqueID)
			: base(AISGUserParameter.UniqueIdentifier)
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
			return "UniqueID=" + AISGUtil.FormatDataAsHex(_Value);
		}
	}
}
