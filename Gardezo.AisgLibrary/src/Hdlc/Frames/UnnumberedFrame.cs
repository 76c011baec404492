using System;

namespace Gardezo.AisgLibrary.Hdlc.Frames
{
	/// <summary>
	/// Provides the facility to create a custom HDLC Unnumbered frame and to 
	/// parse out the values stored in a control byte for an UnnumberedFrame .
	/// </summary>
	public class UnnumberedFrame : HDLCFrameBase
	{
		/// <summary>
		/// Contains all the assigned command/response values (Only 5 bits of the control byte is used
		/// for these values).
		/// </summary>
		public enum UnnumberedCommand : byte
		{
			/// <summary>
			/// Sent Normal response mode request
			/// </summary>
			SNRM = 0x10,
			/// <summary>
			/// Sent Disconnect request
			/// </summary>
			DISC = 0x08,
			/// <summary>
			/// Could be Unnumbered Informtion or Disconnected response (both values are the same)
			/// </summary>
			UI = 0x00,
			/// <summary>
			/// Exchange Identification
			/// </summary>
			XID = 0x17,
			/// <summary>
			/// Sent Unnumbered acknowledgement
			/// </summary>
			UA = 0x0C,
			/// <summary>
			/// Frame Reject response
			/// </summary>
			FRMR = 0x11,
			/// <summary>
			/// Disconnect mode response
			/// </summary>
			DM = 0x03,
		}

		#region "Control defines."
		/// <summary>
		/// The low two bits set to 11 identify an unnumbered frame.
		/// </summary>
		private const byte FRAME_TYPE_MASK = 0x03;
		private const byte FRAME_TYPE_VALUE = 0x03;
		#endregion

		/// <summary>
		/// Contains the command/response value of the frame. This is left shifted
		/// to lose its lower 2 bits, and right shifted to lose its upper 3 bits,
		/// then OR'd with the control byte to become the command/reponse portion
		/// of the control byte.
		/// </summary>
		private UnnumberedCommand _Command;
		/// <summary>
		/// Contains whether this frame should be sent as a broadcast frame (destination address 0xFF).
		/// </summary>
		bool _IsBroadcast;

		/// <summary>
		/// Contains the information to be excapsulated within the I field of a frame.
		/// </summary>
		IFieldContent _IField = new IFieldContent();

		/// <summary>
		/// Constructor. Builds an unnumbered frame from the UnnumberedCommand
		/// indicated.
		/// </summary>
		public UnnumberedFrame(UnnumberedCommand command)
		{
			Command = command;
		}

		/// <summary>
		/// Gets/sets the command value for the frame.
		/// 5 Bits field defines various unnumbered commands and responses.
		/// </summary>
		public UnnumberedCommand Command
		{
			get { return _Command; }
			private set
			{
                // Only 5 bits of the command fit in the control byte; bits 5-7 must be zero.
                if (((byte)value & 0xE0) != 0)
					throw new Exception("The Command value may only have the lower 5 bits set.");
				_Command = value;
			}
		}

		/// <summary>
		/// Gets/sets the flag that indicates whether this frame should be sent as a broadcast 
        /// frame, specifically, with destination address 0xFF.
		/// </summary>
		public bool IsBroadcast
		{
			set { _IsBroadcast = value; }
			get { return _IsBroadcast; }
		}

		/// <summary>
		/// Returns an IFieldContent class containing information to be encapsulated within the I field of
		/// the HDLC frame being created.
		/// </summary>
		public IFieldContent IField {get{return _IField;}}

		/// <summary>
		/// Unnumbered frames do not require an acknowledgement.
		/// </summary>
		public override bool RequiresAcknowledgement
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Returns an array of bytes representing the Node Address, Control and I Field data bytes
		/// of the Unnumbered frame.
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
				(byte)(((byte)_Command & 0x03) << 2) |
				(byte)(((byte)_Command & 0x1C) << 3) |
				POLLBIT_SET);

			//Build the returned byte array containing the frame's address, control bytes and 
			//I field information.
			byte[] data = new byte[2 + _IField.Length];
			// A broadcast frame ignores nodeAddress and is sent to 0xFF.
			data[0] = _IsBroadcast ? (byte)255 : nodeAddress;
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
		/// Unnumbered frame.
		/// </summary>
		public static bool ControlByteIsUnnumberedFrame(byte control)
		{
			return ((control & FRAME_TYPE_MASK) == FRAME_TYPE_VALUE);
		}

		/// <summary>
		/// Returns the unnumbered command/response from the control byte.
		/// </summary>
		public static UnnumberedCommand ParseCommand(byte control)
		{
			//Check its an unnumbered frame type.
			if (!ControlByteIsUnnumberedFrame(control))
				throw new InvalidOperationException("Non unnumbered control byte passed to UnnumberedFrame.ParseCommand()");

			//Get the command/response bits
			byte command = (byte)(
				((control & 0x0C) >> 2) | 
				((control & 0xE0) >> 3));
			//Check its a valid command/response.
			if (!Enum.IsDefined(typeof(UnnumberedCommand), command))
				throw new ArgumentOutOfRangeException(string.Format("The Unnumbered Command/Response 0x{0:X2} is not implemented.", command));

			return (UnnumberedCommand)command;
		}
	}
}
