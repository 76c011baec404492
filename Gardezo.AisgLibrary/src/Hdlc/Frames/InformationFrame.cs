using System;

namespace Gardezo.AisgLibrary.Hdlc.Frames
{
	/// <summary>
	/// Provides the facility to create a custom HDLC Information frame and to 
	/// parse out the values stored in a control byte for an Information frame .
	/// </summary>
	/// <example>
	/// To construct an instance of an Information frame use the following syntax;
	/// InformationFrame iFrame = new InformationFrame();
	/// iFrame.IField.Write(uint Parameter id);
	/// </example>
	/// <example>
	/// To parse out the information bits of the control bytes of a frame received,
	/// first check the received control byte is an Information frame using;
	/// InformationFrame.ControlByteIsInformationFrame(byte control);
	/// 
	/// If the control byte is indeed an information frame status byte, proceed to
	/// extract the send and receive sequence numbers using;
	/// byte r = InformationFrame.ParseReceiveSequenceNumber(byte control);
	/// byte s = InformationFrame.ParseSendSequenceNumbere(byte control);
	/// </example>
	public class InformationFrame : HDLCFrameBase
	{

		#region "Control defines."
		/// <summary>
		/// Information frames are marked by bit 0 of the control byte being clear.
		/// </summary>
		private const byte FRAME_TYPE_MASK = 0x01;
		private const byte FRAME_TYPE_VALUE = 0x00;
		#endregion

		IFieldContent _IField = new IFieldContent();

		/// <summary>
		/// Constructor. Takes no parameters.
		/// </summary>
		public InformationFrame()
		{ }

		/// <summary>
		/// Returns an IFieldContent class containing information to be encapsulated within the I field of
		/// the HDLC frame being created.
		/// </summary>
		public IFieldContent IField
		{
			get { return _IField; }
		}

		/// <summary>
		/// Always true for Information frames.
		/// </summary>
		public override bool RequiresAcknowledgement
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns an array of bytes representing the Node Address, Control and I Field data bytes
		/// of the Information frame.
		/// </summary>
		public override byte[] GetBytes(byte nodeAddress, byte sendSequenceNumber, byte receiveSequenceNumber)
		{
			//Check the sequence numbers are valid.
			if (!VerifySequenceNumber(receiveSequenceNumber))
				throw new ArgumentOutOfRangeException("receiveSequenceNumber", string.Format("The N(r) value must be between 0 and {0}. Got: {1}", CONTROL_MODULO - 1, receiveSequenceNumber));
			if (!VerifySequenceNumber(sendSequenceNumber))
				throw new ArgumentOutOfRangeException("sendSequenceNumber", string.Format("The N(s) value must be between 0 and {0}. Got: {1}", CONTROL_MODULO - 1, sendSequenceNumber));

			//Build the control byte.
			byte control = (byte)(FRAME_TYPE_VALUE |
				(byte)(receiveSequenceNumber << 5) |
				(byte)(sendSequenceNumber << 1) |
				POLLBIT_SET);

			//Build the returned byte array containing the frame's address, control bytes and 
			//I field information.
			byte[] data = new byte[2 + _IField.Length];
			data[0] = nodeAddress;
			data[1] = control;
			if (_IField.Length > 0)
			{
				//Copy the I field into the message array
				byte[] iField = _IField.Data;
				Array.Copy(iField, 0, data, 2, iField.Length);
			}
			return data;
		}

		/// <summary>
		/// Returns true if the control byte indicates that the frame is an
		/// Information frame.
		/// </summary>
		public static bool ControlByteIsInformationFrame(byte control)
		{
			return ((control & FRAME_TYPE_MASK) == FRAME_TYPE_VALUE);
		}

		/// <summary>
		/// Returns the receive sequence number from the control byte.
		/// </summary>
		public static byte ParseReceiveSequenceNumber(byte control)
		{
			//Check its an information frame type.
			if (!ControlByteIsInformationFrame(control))
				throw new InvalidOperationException("Non information control byte passed to InformationFrame.ParseReceiveSequenceNumber()");
			// No mask is needed because the shift leaves only the top three bits.
			return (byte)(control >> 5);
		}

		/// <summary>
		/// Returns the transmit sequence number from the control byte.
		/// </summary>
		public static byte ParseSendSequenceNumber(byte control)
		{
			if (!ControlByteIsInformationFrame(control))
				throw new InvalidOperationException("Non information control byte passed to InformationFrame.ParseSendSequenceNumber()");

			// The mask drops the poll bit that the shift moves into bit 3.
			return (byte)((control >> 1) & 0x7);
		}
	}
}
