/*
 * Vendor code parameter with ID 6 that keeps its bytes as given. Value and RawData read and write
 * the same array reference, and the string forms use ASCII.
 */
using System.Text;

namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class AISG20VendorCode : AISGUserParameterBase
	{
		private byte[] _Value;

		public AISG20VendorCode()
			: base(AISGUserParameter.AISG20VendorCode)
		{ }

		public AISG20VendorCode(byte[] vendorCode)
			: base(AISGUserParameter.AISG20VendorCode)
		{
			this.RawData = vendorCode;
		}

		public AISG20VendorCode(string vendorCode)
			: base(AISGUserParameter.AISG20VendorCode)
		{
			// Encoding.ASCII replaces each non-ASCII character with '?', one byte per character.
			this.RawData = System.Text.Encoding.ASCII.GetBytes(vendorCode);
		}

		public byte[] Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		public string ValueAsString
		{
			// Encoding.GetString throws on null, and the parameterless constructor leaves _Value
			// null.
			get { return System.Text.Encoding.ASCII.GetString(_Value); }
		}

		internal override byte[] RawData
		{
			get { return _Value; }
			set { _Value = value; }
		}

		public override string ToString()
		{
			return "VendorCode=" + AISGUtil.FormatDataAsHex(_Value) + "(" + this.ValueAsString + ")";
		}
	}
}
