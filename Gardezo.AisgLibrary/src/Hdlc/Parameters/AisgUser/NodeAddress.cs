/*
 * Node address parameter with ID 2 that holds one byte. RawData always yields a one-element array.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class NodeAddress : AISGUserParameterBase
	{
		private byte _Value;

		public NodeAddress()
			: base(AISGUserParameter.NodeAddress)
		{}

		public NodeAddress(byte address)
			: base(AISGUserParameter.NodeAddress)
		{
			_Value = address;
		}

		internal NodeAddress(byte[] rawData)
			: base(AISGUserParameter.NodeAddress)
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
			// Null input, an empty array or a longer array all leave 0. Only a single byte, such
			// as { 5 }, sets the address to 5.
			set
			{
				_Value = 0;
				if (value != null)
				{
					if (value.Length == 1)
						_Value = value[0];
					else
						_Value = 0;
				}
			}
		}

		public override string ToString()
		{
			return "NodeAddress=" + _Value.ToString();
		}
	}
}
