using System;

namespace Gardezo.AisgLibrary.Hdlc.Frames
{
	/// <summary>
	/// Provides for the methods/properties shared by all HDLC Frame types.
	/// An HDLC type II frame consists of a Node Address byte, followed be a control byte,
	/// followed by the I field. The I field's contents are determined by the fame type.
	/// </summary>
	public abstract class HDLCFrameBase
	{
		/// <summary>
		/// Indicates the poll bit is set in the control byte
		/// </summary>
		protected const byte POLLBIT_SET = 0x10;
		/// <summary>
		/// The modulo of the control byte sequence numbers.
		/// </summary>
		protected const byte CONTROL_MODULO = 8;

		/// <summary>
		/// When implemented in a derived HDLC fram class it returns the byte values 
		/// that make up the frame. The byte returned do not include any checksums, only
		/// the information shared between all HDLC frame like Node Address, control
		/// and information field data.
		/// </summary>
		/// <param name="nodeAddress"></param>
		/// <param name="sendSequenceNumber"></param>
		/// <param name="receiveSequenceNumber"></param>
		/// <returns></returns>
		public abstract byte[] GetBytes(byte nodeAddress, byte sendSequenceNumber, byte receiveSequenceNumber);

		/// <summary>
		/// When implemented in a derived HDLC fram class it returns true if the 
		/// frame represented requires an acknowledgement from the receiving device. 
		/// </summary>
		public abstract bool RequiresAcknowledgement { get;}

		/// <summary>
		/// Sequence numbers are 3-bit fields, so only 0 to 7 fit in the control byte.
		/// </summary>
		protected bool VerifySequenceNumber(byte number)
		{
			return (number < CONTROL_MODULO);
		}

		/// <summary>
		/// Returns the I field data contained in the supplied frame.
		/// </summary>
		public static byte[] ParseIField(byte[] frame)
		{
			//Ensure the frame is large enough to contain the minimum for I field data.
			if (frame != null && frame.Length > 4)
			{
				//Remove the leading Node Address, control and trailing checksum bytes.
				byte[] iField = new byte[frame.Length - 4];
				// Index 2 skips the address and control bytes.
				System.Array.Copy(frame, 2, iField, 0, iField.Length);
				return iField;
			}
			return null;
		}
	}
}
