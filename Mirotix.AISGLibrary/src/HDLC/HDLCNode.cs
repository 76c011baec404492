using System;
using Gardezo.AISGModem;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.Internal.Scheduler;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.HDLC.Parameters.HDLC;

namespace Mirotix.AISG.Library.HDLC
{
    /// <summary>
    /// Abstract class for nodes (controller and termination points that communicate via HDLC)
    /// </summary>
    public abstract class HDLCNode : IScheduledCommunicationConsumer
    {
        #region Fields
        /// <summary>
        /// HDLC ControlUnit Address
        /// </summary>
        protected byte _Address;

        /// <summary>
        /// Frame that is waiting to be sent
        /// </summary>
        private HDLCFrameBase _FrameToTransmit;

        /// <summary>
        /// TRUE if a frame has been transmitted and is pending an acknowledgement
        /// </summary>
        private bool _FrameTransmitted;

        /// <summary>
        /// The minimum time that the scheduler should wait before calling this instance.
        /// </summary>
        protected uint _MinimumScheduleDelay = 100;

        /// <summary>
        /// The timeout for response to cmd by node specified in milliseconds
        /// </summary>
        protected int _ResponseTimeout = 500;

        /// <summary>
        /// Log to output status information to
        /// </summary>
        private AISGLog _Log;

        /// <summary>
        /// Incrementing count of sent frames
        /// </summary>
        private byte _SendSequenceNumber;

        /// <summary>
        /// Incrementing count of received frames
        /// </summary>
        private byte _ReceiveSequenceNumber;

        /// <summary>
        /// Lock object so access to shared fields can be secured
        /// </summary>
        private object _Lock = new object();
        #endregion Fields

        #region Properties
        /// <summary>
        /// The AISG Protocol operation version (2.0/1.1)
        /// </summary>
        public abstract AISGProtocolVersion ProtocolVersion { get; }

        /// <summary>
        /// The minimum time that the scheduler should wait before calling this instance
        /// </summary>
        public uint MinimumScheduleDelay
        {
            get
            {
                return _MinimumScheduleDelay;
            }
        }

        /// <summary>
        /// HDLC ControlUnit Address
        /// </summary>
        public byte Address
        {
            get
            {
                return _Address;
            }
        }
        #endregion Properties

        #region Construction and Initialisation
        /// <summary>
        /// Creates a new instance of the HDLCNode class
        /// </summary>
        /// <param name="theLog">ISGLog to output feedback to</param>
        protected HDLCNode(AISGLog theLog)
        {
            _Log = theLog;
        }
        #endregion Construction and Initialisation

        #region HDLC Frame Sequence Numbers
        /// <summary>
        /// Processes the Receiver Sequence number N(r) for an incoming frame. If the Nr field corresponds
        /// to the next expected frame, it is acknowledged (see "Acknowledgment is implicit in the use of the N(R)
        /// and N(S) control fields.. and the count is incremented. This function also checks and removes any
        /// message that has been acknowledged.
        /// </summary>
        /// <param name="newNr">The Nr of the packet received</param>
        /// <returns>TRUE if the presented N(s) is expected or implicitly acknowledged, FALSE if the N(s) is incorrect.</returns>
        private bool ProcessReceiveSequenceNumber(byte newNr)
        {
            lock (_Lock)
            {
                // N(R) equal to the current N(S) means the peer has acknowledged nothing new; this
                // is accepted with no state change.
                if (_SendSequenceNumber == newNr)
                {
                    // These are all previously acknowledged, and nothing more to do
                    return true;
                }

                // Only one frame is ever outstanding, so the only other valid N(R) is N(S)+1 mod
                // 8, for example 7 followed by 0.
                if (newNr == IncrementMod8(_SendSequenceNumber))
                {
                    // This is the next frame
                    if (_FrameToTransmit != null && _FrameTransmitted)
                    {
                        // This packet has been acknowledged, whether by RR or RNR, so stop
                        // transmitting it
                        _FrameToTransmit = null;

                        //increment local node's N(S) where N(S) is used by other node as N(R)
                        _SendSequenceNumber = IncrementMod8(_SendSequenceNumber);
                        // An N(R) one ahead with nothing transmitted acknowledges a frame never
                        // sent, which is reported as a sequence error.
                        _FrameTransmitted = false;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Processes the Transmitter Sequence number N(s) for an incoming frame. If the Ns field corresponds
        /// to the next expected frame, it is acknowledged (see "Acknowledgment is implicit in the use of the N(R)
        /// and N(S) control fields.. and the count is incremented.
        /// </summary>
        /// <param name="newNs">The Ns of the packet received.</param>
        /// <returns>TRUE if the N(s) was the one expected, so the frame is new.</returns>
        private bool ProcessSendSequenceNumber(byte newNs)
        {
            lock (_Lock)
            {
                // Out-of-sequence or repeated I-frames leave N(R) unchanged, so the next frame
                // sent will not acknowledge them.
                if (newNs == _ReceiveSequenceNumber)
                {
                    _ReceiveSequenceNumber = IncrementMod8(_ReceiveSequenceNumber);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Increments an 8-bit count mod 8. 
        /// </summary>
        /// <param name="value">The value to increment.</param>
        private static byte IncrementMod8(byte value)
        {
            // Masking with 0x7 wraps the count to 0 through 7, so 7 increments to 0.
            return ((byte)((value + 1) & 0x7));
        }
        #endregion  HDLC Frame Sequence Numbers

        #region IScheduled Communication Consumer Interface Methods
        /// <summary>
        /// Called by the scheduler to notify that a data frame has been received.
        /// </summary>
        /// <param name="frameReceived">The moment that the frame was received.</param>
        /// <param name="frameData">
        /// A byte array containing the contents of the frame received,
        /// including Address,Control,Data bytes but excluding CRC and HDLC_Frame delimiters.
        /// Null if a timeout occured with no received data.
        /// </param>
        void IScheduledCommunicationConsumer.OnFrameReceived(DateTime frameReceived, byte[] frameData)
        {
            // Shorter frames and timeouts, which arrive as null, are ignored here; timeouts are
            // reported through OnReceiveTimeout instead.
            if (frameData == null || frameData.Length < 4)
            {
                // Check the minimum frame = 4 bytes: 1 address(Always 00), 1 Control, 2 Data
                return;
            }

            byte[] iField = null;

            if (frameData.Length > 4)
            {
                // The full frame = 4bytes + data
                iField = new byte[frameData.Length - 4];
                // This copy starts after the address and control bytes; iField is not used
                // afterwards, and the handlers use ParseIField on the whole frame.
                Array.Copy(frameData, 2, iField, 0, iField.Length);
            }

            byte control = frameData[1];

            if (SupervisoryFrame.ControlByteIsSupervisoryFrame(control))
            {
                SupervisoryFrame.SupervisoryFunction function = SupervisoryFrame.ParseFunction(control);
                // Every supervisory function, RNR too, releases an acknowledged pending frame.
                if (!ProcessReceiveSequenceNumber(SupervisoryFrame.ParseReceiveSequenceNumber(control)))
                {
                    _Log.LogErrorMessage(frameReceived, "N(r) Error", "The N(r) sequence number in the received frame is invalid. Disconnecting Node", null);
                    OnResetRequiredBecauseOfHDLCError();
                    return;
                }

                OnSupervisoryFrame(frameReceived, function);
            }
            else if (UnnumberedFrame.ControlByteIsUnnumberedFrame(control))
            {
                UnnumberedFrame.UnnumberedCommand response = UnnumberedFrame.ParseCommand(control);
                // Unnumbered frames do not carry sequence numbers, so the N(S) and N(R) counters
                // are left untouched.
                byte[] unnumberedContent = HDLCFrameBase.ParseIField(frameData);

                OnUnnumberedFrame(frameReceived, response, unnumberedContent);
            }
            else if (InformationFrame.ControlByteIsInformationFrame(control))
            {
                // N(S) is handled first so the receive count is already advanced before the
                // handler runs and before the next frame is built. A repeated frame is not
                // handed on again.
                bool inSequence = ProcessSendSequenceNumber(InformationFrame.ParseSendSequenceNumber(control));
                if (!ProcessReceiveSequenceNumber(InformationFrame.ParseReceiveSequenceNumber(control)))
                {
                    _Log.LogErrorMessage(frameReceived, "N(r) Error", "The N(r) sequence number in the received frame is invalid. Disconnecting Node", null);
                    OnResetRequiredBecauseOfHDLCError();
                    return;
                }
                byte[] payload = HDLCFrameBase.ParseIField(frameData);
                if (inSequence)
                {
                    OnInformationFrame(frameReceived, payload);
                }
            }
            else
            {
                // An unrecognised control byte throws, leaving it to the scheduler to handle the
                // exception.
                throw new Exception( string.Format("Unknown frame type received: 0x{0:X2}",control));
            }
        }

        /// <summary>
        /// Called by the scheduler to obtain the next frame data to send to the consumer.
        /// </summary>
        /// <param name="responseTimeout">(out) The timeout to be applied to any response received.</param>
        /// <returns>
        /// A byte array containing the contents of the frame to send, 
        /// including Address,Control,Data bytes but excluding CRC and HDLC_Frame delimiters.
        /// </returns>
        byte[] IScheduledCommunicationConsumer.GetNextFrameToSend(out int responseTimeout)
        {
            bool bSendRR = false;
            bool bRespondWithSupervisoryFrame = false;

            lock (_Lock)
            {
                // The lock is released before OnPreDefaultPoll so a derived class may call
                // TransmitFrame from it without deadlocking.
                bSendRR = (_FrameToTransmit == null);
            }
            if (bSendRR)
            {
                // OnPreDefaultPoll is only asked when nothing is queued, but it may queue a frame,
                // which the second check below then picks up.
                bRespondWithSupervisoryFrame = OnPreDefaultPoll();
            }

            lock (_Lock)
            {
                responseTimeout = _ResponseTimeout;

                if (_FrameToTransmit != null)
                {
                    HDLCFrameBase res = _FrameToTransmit;
                    // Frames that need no acknowledgement are sent once and cleared; the others
                    // stay queued and are resent each poll until acknowledged.
                    if (res.RequiresAcknowledgement == false)
                    {
                        _FrameToTransmit = null;
                        _FrameTransmitted = false;
                    }
                    else
                    {
                        _FrameTransmitted = true;
                    }

                    // Sequence numbers are stamped at send time.
                    return res.GetBytes(_Address, _SendSequenceNumber, _ReceiveSequenceNumber);
                }
                else
                {
                    // Not a if/else to allow last chance of timing critical operations and modification of pre-set received values.
                    if (bRespondWithSupervisoryFrame)
                    {
                        // No special command to send, so ack packets received
                        // Do not incr Nr, this is an RR frame - Nr will be incr when frame is acked.
                        return SupervisoryFrame.RR.GetBytes(_Address, _SendSequenceNumber, _ReceiveSequenceNumber);
                    }
                    else
                    {
                        // Null tells the scheduler there is nothing to send to this node on this
                        // poll.
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// True if this instances needs to wait for a DefaultPoll to timeout if no further
        /// responses are received in 1.1 mode, FALSE to instantly repoll.
        /// </summary>
        public virtual bool WaitForTimeout
        {
            get
            {
                // Used for HDLC Parameter Negotiation, as data is sent in two parts, but this shoudl be done
                // immediately after the ACK is received, with no delay.
                return false;
            }
        }

        /// <summary>
        /// Retrieves the minimum time that the scheduler should wait before calling this instance
        /// </summary>
        /// <returns>The minimum schedule delay</returns>
        uint IScheduledCommunicationConsumer.GetMinimumScheduleDelay()
        {
            return this.MinimumScheduleDelay;
        }

        /// <summary>
        /// Retrieves the address of the consumer
        /// </summary>
        /// <returns>The address</returns>
        byte IScheduledCommunicationConsumer.GetAddress()
        {
            return this.Address;
        }

        /// <summary>
        /// Retrieves the AISG Protocol Version that the node currently is comminicating with.
        /// </summary>
        /// <returns>Node's Protocol Version.</returns>
        AISGProtocolVersion IScheduledCommunicationConsumer.GetProtocolVersion()
        {
            return this.ProtocolVersion;
        }

        /// <summary>
        /// Notification that a receive timeout has occured: the remote node did not respond in the allowed timeout
        /// </summary>
        void IScheduledCommunicationConsumer.OnReceiveTimeout()
        {
            OnReceiveTimeout();
        }

        /// <summary>
        /// Notifies the node that the packet received has a bad CRC
        /// </summary>
        void IScheduledCommunicationConsumer.OnInvalidFrameReceived()
        {
            OnInvalidFrame();
        }
        #endregion IScheduled Communication Consumer Interface Methods

        #region Callback Methods
        /// <summary>
        /// Called to asses whether the node should transmit a supervisory frame if it has no frame to send on the next DefaultPoll
        /// </summary>
        /// <returns>TRUE to send a supervisory frame; FALSE to send nothing.</returns>
        protected virtual bool OnPreDefaultPoll()
        {
            return false;
        }
        /// <summary>
        /// Called when an error is detected with the Node's response, or when no response is received
        /// </summary>
        protected abstract void OnReceiveTimeout();

        /// <summary>
        /// There was a valid HDLC frame detected but the CRC was bad
        /// </summary>
        protected abstract void OnInvalidFrame();

        /// <summary>
        /// Called when an HDLC protocol error requires the node to be reset
        /// </summary>
        protected abstract void OnResetRequiredBecauseOfHDLCError();

        /// <summary>
        /// Handler method for a "Supervisory" Type frame, according to "2.1.1.Frame Format"
        /// </summary>
        /// <param name="frameReceived">The time that the frame was received by the framework</param>
        /// <param name="function">The supervisory function communicated in the frame; defined by "2.1.1.Frame Format.1.1.3"</param>
        protected virtual void OnSupervisoryFrame(DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {

        }
        /// <summary>
        /// Handler method for a "Unnumbered" Type frame, according to "2.1.1.Frame Format"
        /// </summary>
        /// <param name="frameReceived">The time that the frame was received by the framework</param>
        /// <param name="response">The response to an unbalanced mode signalling frame, decomposd according to "2.1.1.Frame Format.2.3.2"</param>
        /// <param name="iField">The the buffer of the I-field, if decodable, null otherwise</param>
        protected virtual void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {

        }
        /// <summary>
        /// Handler method for a "Information" Type frame, according to "2.1.1.Frame Format"
        /// </summary>
        /// <param name="frameReceived">The time that the frame was received by the framework</param>
        /// <param name="iField">The the buffer of the I-field, if decodable, null otherwise</param>
        protected virtual void OnInformationFrame(DateTime frameReceived, byte[] iField)
        {

        }

        /// <summary>
        /// Method that a derived class can call to transmit a frame. The derived class should not assume that the frame is sent immediately.
        /// </summary>
        /// <param name="frame">The frame to send. The actual send sequence to be used is dependant on the state of the framework.</param>
        protected void TransmitFrame(HDLCFrameBase frame)
        {
            if (frame != null)
            {
                lock (_Lock)
                {
                    if (_FrameToTransmit != null)
                    {
                        // Only one frame can be outstanding; callers should check CanTransmitFrame
                        // first to avoid this exception.
                        throw new InvalidOperationException("A new frame can not be transmitted until the previous one is acknowleded.");
                    }
                    _FrameToTransmit = frame;
                }
            }
        }

        /// <summary>
        /// Can be used by a derived class to determine whether a frame can be sent without overwriting a frame which has not been acknowledged.
        /// </summary>
        protected bool CanTransmitFrame
        {
            get
            {
                lock (_Lock)
                {
                    return (_FrameToTransmit == null);
                }
            }
        }

        /// <summary>
        /// Can be used by a derived class to reset the state of the protocol engine back to default; e.g. To reset the sequence numbers.
        /// </summary>
        protected void ResetProtocolState()
        {
            // The pending frame and its transmitted flag are left as they are; only the counters
            // return to zero, and this runs without taking the lock.
            _SendSequenceNumber = 0;
            _ReceiveSequenceNumber = 0;
        }
        #endregion
    }
}
