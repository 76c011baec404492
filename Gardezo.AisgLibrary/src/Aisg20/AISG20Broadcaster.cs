using System;
using Gardezo.AisgLibrary.Hdlc;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Internal.Hdlc;

namespace Gardezo.AisgLibrary.Aisg20
{
    delegate void AISG20BroadcastCompleteDelegate();

	/// <summary>
	/// Sends one prebuilt frame to address 0xFF and then waits out the response timeout.
	/// </summary>
	class AISG20Broadcaster : HDLCNode
	{
		private const int RECEIVE_TIMEOUT = 200;
		private const int MIN_SCHEDULE_PERIOD = 200;
		AISGLog _Log;

		#region "Event definitions."

		public event AISG20BroadcastCompleteDelegate BroadcastComplete;

		#endregion

		private string m_receivedDescriptor = "";

		HDLCFrameBase m_broadcastMessage;

		/// <summary>
		/// Broadcaster constructor.
		/// </summary>
		public AISG20Broadcaster(AISGLog theLog, HDLCFrameBase broadcastMessage)
			: base(theLog)
		{
			_Log = theLog;

			m_broadcastMessage = broadcastMessage;
			// 0xFF is the broadcast address used in place of a device address.
			this._Address = HDLCConstants.BROADCAST_ADDRESS;

			this._MinimumScheduleDelay = MIN_SCHEDULE_PERIOD;
			this._ResponseTimeout = RECEIVE_TIMEOUT;
		}

		/// <summary>
		/// Send the pre-generated broadcast message.
		/// </summary>
		protected override bool OnPreDefaultPoll()
		{
			// The frame is sent once per default poll, and completion is signalled straight after
			// transmission without waiting for any reply.
			this.TransmitFrame(m_broadcastMessage);
			this.BroadcastComplete?.Invoke();

			// Returning false here hands control back to the base poll handling.
			return false;
		}

		/// <summary>
		/// Flag that we have received an UnnumberedACK frame.
		/// </summary>
		protected override void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
		{
			m_receivedFrameOrData = true;
		}

		bool m_receivedFrameOrData;
        bool m_receivedInvalidFrame;

        /// <summary>
        /// Always waits for the response timeout.
        /// </summary>
        public override bool WaitForTimeout
        {
            get { return true; }
        }

        protected override void OnReceiveTimeout() 
        {
            //When we receive a timeout we clear that we received an expected response.
            m_receivedFrameOrData = false;
        }
        protected override void OnInvalidFrame() 
        {
            //We handle an  i field only response as a message recieved.
            m_receivedFrameOrData = true;
            //However, we also set a flag indicating the message was invalid.
            m_receivedInvalidFrame = true;

            m_receivedDescriptor = "Invalid Frame.";
        }
        public override AISGProtocolVersion ProtocolVersion
        {
            get { return AISGProtocolVersion.AISG20; }
        }

		protected override void OnResetRequiredBecauseOfHDLCError()
		{
		}
	}
}
