namespace Gardezo.AisgLibrary.Internal.Hdlc
{
	/// <summary>
	/// CRC編集クラス
	/// </summary>
	internal class CRC16Accumulator
	{
		/// <summary>
		/// Residue left after updating over an intact frame including its FCS.
		/// </summary>
		public const ushort CRC_VALID_REMAINDER = 0xF0B8;
		/// <summary>CRC値</summary>
		ushort _Crc;

		/// <summary>
		/// Constructor
		/// </summary>
		public CRC16Accumulator()
		{
			Init();
		}
		/// <summary>
		/// CRC初期化
		/// </summary>
		public void Init()
		{
			// Reset to all ones before each new frame.
			_Crc = 0xFFFF;
		}
		/// <summary>
		/// CRC update
		/// </summary>
		public void Update(byte data)
		{
			byte lb = (byte)(_Crc >> 8);
			byte hb = (byte)(_Crc & 0x00ff);

			hb = (byte)(hb ^ data);
			hb = (byte)(hb ^ (hb << 4));
			lb = (byte)(lb ^ (hb >> 4));
			lb = (byte)(lb ^ (hb << 3));
			// Restores the bits of hb << 3 that the byte cast above cut off.
			hb = (byte)(hb ^ (hb >> 5));

			_Crc = (ushort)(hb << 8 | lb);
		}
		/// <summary>
		/// 配列対応CRC update
		/// </summary>
		public void Update(byte[] data)
		{
			for (int index = 0; index < data.Length; index++)
			{
				Update(data[index]);
			}
		}
		/// <summary>
		/// fcs check
		/// </summary>
		/// <returns>true: Valid, false: Not valid</returns>
		public bool IsValidHDLCFrame()
		{
			return (_Crc == CRC_VALID_REMAINDER);
		}
		/// <summary>
		/// Get complement fcs
		/// </summary>
		public ushort GetOnesComplementCRCValue()
		{
			// Sent inverted so the receiver's check ends on the residue.
			return (ushort)(~_Crc);
		}
	}
}
