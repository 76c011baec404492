using System;

namespace Gardezo.AisgLibrary.Hdlc.Frames
{
	/// <summary>
	/// Provides the facility to create a custom HDLC Supervisory frame and to 
	/// parse out the values stored in a control byte for a Supervisory frame .
	/// </summary>
	public class SupervisoryFrame : HDLCFrameBase
	{
		/// <summary>
		/// SupervisoryFrame function values in bits 2 & 3 of the control byte.
		/// </summary>
		public enum SupervisoryFunction : byte
		{
			/// <summary>
			/// Receiver Ready
			/// </summary>
			RR = 0x00,
			/// <summary>
			/// Receiver Not Ready
			/// </summary>
			RNR = 0x04,
		}

		#region "Control defines."
		/// <summary>
		/// The low two bits set to 01 identify a supervisory frame.
		/// </summary>
		private const byte FRAME_TYPE_MASK = 0x03;
		private const byte FRAME_TYPE_VALUE = 0x01;
		#endregion

		#region "Supervisory function defines."
		/// <summary>
		/// Bits 2 and 3 hold the supervisory function, which matches the enum values 0x00 and 0x04.
		/// </summary>
		private const byte FUNCTION_MASK = 0x0C;
		#endregion

		/// <summary>
		/// Contains the supervisory function requested.
		/// </summary>
		private SupervisoryFunction _Function;

		/// <summary>
		/// Hide the default constructor taking no parameters. 
		/// </summary>
		private SupervisoryFrame(SupervisoryFunction function)
		{
			_Function = function;
		}

		/// <summary>
		/// These are shared instances; the function is fixed when each one is built.
		/// </summary>
		public static readonly SupervisoryFrame RR = new SupervisoryFrame(SupervisoryFunction.RR);
		public static readonly SupervisoryFrame RNR = new SupervisoryFrame(SupervisoryFunction.RNR);

		public SupervisoryFunction Function
		{
			get { return _Function; }
		}

		/// <summary>
		/// Returns an array of bytes representing the Node Address and Control bytes
		/// of the Supervisory frame.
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
				(byte)_Function |
				POLLBIT_SET |
				(byte)(receiveSequenceNumber << 5));

			//Build the returned byte array containing the frame's address, and control byte
			return new byte[] { nodeAddress, control };
		}

		/// <summary>
		/// Supervisory frames do not contain an I field thus do not require an acknowledgement.
		/// </summary>
		public override bool RequiresAcknowledgement
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Returns true if the control byte indicates that the frame is a
		/// Supervisory frame.
		/// </summary>
		public static bool ControlByteIsSupervisoryFrame(byte control)
		{
			return ((control & FRAME_TYPE_MASK) ==  FRAME_TYPE_VALUE);
		}

		/// <summary>
		/// Returns the supervisory function from the control byte.
		/// </summary>
		public static SupervisoryFunction ParseFunction(byte control)
		{
			//Check its a supervisory frame type.
			if (!ControlByteIsSupervisoryFrame(control))
				throw new InvalidOperationException("Non supervisory control byte passed to SupervisoryFrame.ParseFunction()");

			//Get the function bits
			byte function = (byte)(control & FUNCTION_MASK);
			//Check its a valid function.
			if (!Enum.IsDefined(typeof(SupervisoryFunction), function))
				throw new ArgumentOutOfRangeException(string.Format("The Supervisory function 0x{0:X2} is not implemented.", function));

			return (SupervisoryFunction)function;
		}

		/// <summary>
		/// Returns the receive sequence number from the control byte.
		/// </summary>
		public static byte ParseReceiveSequenceNumber(byte control)
		{
			//Check its a supervisory frame type.
			if (!ControlByteIsSupervisoryFrame(control))
				throw new InvalidOperationException("Non supervisory control byte passed to SupervisoryFrame.ParseReceiveSequenceNumber()");

			return (byte)(control >> 5);
		}
	}
}
