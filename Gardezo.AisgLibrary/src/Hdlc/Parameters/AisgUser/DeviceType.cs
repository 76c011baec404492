/*
 * Device type parameter with ID 4 that holds an AISGDeviceType and converts it to and from a
 * single raw byte.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
	public class DeviceType : AISGUserParameterBase
	{
		private AISGDeviceType _Value;

		public DeviceType()
			: base(AISGUserParameter.DeviceType)
		{}

		public DeviceType(AISGDeviceType type)
			: base(AISGUserParameter.DeviceType)
		{
			_Value = type;
		}

		internal DeviceType(byte[] rawData)
			: base(AISGUserParameter.DeviceType)
		{
			RawData = rawData;
		}

		/// <summary>
		/// Gets/sets the type of the RET device. 3 Bits field defines the type of the RET device.
		/// </summary>
		public AISGDeviceType Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		internal override byte[] RawData
		{
			get { return new byte[] { (byte)_Value}; }
			// Null input or any length other than one gives UNKNOWN. A single byte is cast
			// directly, and C# does not check that the result is a defined enum member.
			set
			{
				_Value = AISGDeviceType.UNKNOWN;
				if (value != null)
				{
					if(value.Length == 1)
						_Value = (AISGDeviceType)value[0];
					else
						_Value = AISGDeviceType.UNKNOWN;
				}
			}
		}

		public override string ToString()
		{
			return "DeviceType=" + _Value.ToString();
		}
	}
}
