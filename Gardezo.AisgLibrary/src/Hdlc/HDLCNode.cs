/*
 * Runs the HDLC link layer for one addressed node and is driven through the
 * IScheduledCommunicationConsumer interface. Outgoing frames are pulled from GetNextFrameToSend
 * and received frames are pushed into OnFrameReceived; both paths share the pending frame and the
 * two modulo-8 sequence counters under one lock. A subclass queues at most one frame at a time
 * with TransmitFrame. A frame that needs acknowledgement stays queued and is sent again on every
 * poll until a received N(r) acknowledges it. Received frames are sorted into supervisory,
 * unnumbered and information kinds and passed to the matching virtual hook, while a bad N(r) leads
 * to OnResetRequiredBecauseOfHDLCError.
 */
using System;
using System.Text;

using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Internal.Scheduler;

namespace Gardezo.AisgLibrary.Hdlc {
    public abstract class HDLCNode : IScheduledCommunicationConsumer {
        /// <summary>
        /// Guards _FrameToTransmit, _FrameTransmitted and both sequence counters, which the receive
        /// and transmit paths change from separate calls.
        /// </summary>
        private readonly object _Lock = new object();
        protected uint _MinimumScheduleDelay = 100;
        protected int _ResponseTimeout = 500;
        protected byte _Address;

        /// <summary>
        /// The single outstanding frame; null means a new one may be queued, and an idle poll then
        /// falls back to an optional RR.
        /// </summary>
        private HDLCFrameBase _FrameToTransmit;
        /// <summary>
        /// Set once a frame needing acknowledgement has been handed out, so an N(r) releases only a
        /// frame that actually went out.
        /// </summary>
        private bool _FrameTransmitted;
        private AISGLog _Log;

        /// <summary>
        /// V(s): the N(s) used for outgoing frames, always in 0..7.
        /// </summary>
        private byte _SendSequenceNumber = 0;
        /// <summary>
        /// V(r): the N(s) expected next from the peer, always in 0..7.
        /// </summary>
        private byte _ReceiveSequenceNumber = 0;

        public abstract AISGProtocolVersion ProtocolVersion { get; }
        protected abstract void OnReceiveTimeout();
        protected abstract void OnInvalidFrame();
        protected abstract void OnResetRequiredBecauseOfHDLCError();

        protected HDLCNode( AISGLog theLog ) {
            _Log = theLog;
        }

        public uint MinimumScheduleDelay {
            get { return _MinimumScheduleDelay; }
        }

        public byte Address {
            get { return _Address; }
        }

        /// <summary>
        /// An N(r) equal to V(s) acknowledges nothing new and is accepted. V(s)+1 mod 8
        /// acknowledges the sent frame, clears it and advances V(s). Anything else, or V(s)+1 with
        /// no sent frame waiting, returns false. Example: V(s)=7 and N(r)=0 release the frame and
        /// set V(s) to 0.
        /// </summary>
        private bool ProcessReceiveSequenceNumber( byte newNr ) {
            lock( _Lock ) {
                if( _SendSequenceNumber == newNr ) {
                    return true;
                }
                else if( newNr == IncrementMod8( _SendSequenceNumber ) )
                {
                    if ( _FrameToTransmit != null && _FrameTransmitted)
                    {
                       // An acknowledging N(r), whether from RR or RNR, releases the frame and
                       // advances the sequence number.
                       _FrameToTransmit = null;
                       _SendSequenceNumber = IncrementMod8( _SendSequenceNumber );
                       _FrameTransmitted = false;
                       return true;
                    }
                    else return false;
                }
                else return false;
            }
        }

        /// <summary>
        /// Returns true when N(s) was the one expected, so the frame is new.
        /// </summary>
        private bool ProcessSendSequenceNumber(byte newNs) {
           lock( _Lock ) {
                // Example: with V(r)=7, an N(s) of 7 is accepted and V(r) wraps to 0; a repeated
                // N(s) of 7 then returns false, so a resent frame is not delivered twice.
                if (newNs == _ReceiveSequenceNumber) {
                   _ReceiveSequenceNumber = IncrementMod8(_ReceiveSequenceNumber);
                   return true;
                }
                return false;
            }
        }

        private static byte IncrementMod8( byte value ) {
            // Example: 7 becomes 8, which the mask turns into 0.
            return (byte)((byte)(value + 1) & 0x07);
        }

        void IScheduledCommunicationConsumer.OnFrameReceived( DateTime frameReceived, byte[] frameData ) {
            // Fewer than four bytes can't hold address, control and the two CRC bytes, so such
            // frames are dropped without any callback.
            if( frameData == null || frameData.Length < 4 ) {
                return;
            }

            byte[] iField = null;
            if( frameData.Length > 4 ) {
                iField = new byte[frameData.Length - 4];
                Array.Copy( frameData, 2, iField, 0, iField.Length );
            }

            byte address = frameData[0];
            byte controlByte = frameData[1];

            if( SupervisoryFrame.ControlByteIsSupervisoryFrame( controlByte ) ) {
                SupervisoryFrame.SupervisoryFunction function = SupervisoryFrame.ParseFunction( controlByte );

                // other info within the control byte
                byte receiveSequenceNumber = SupervisoryFrame.ParseReceiveSequenceNumber(controlByte);
                
				// An N(r) that fits neither V(s) nor V(s)+1 can't be matched to any frame, so the
				// subclass is asked to reset and the hook is not called.
				if( !ProcessReceiveSequenceNumber(receiveSequenceNumber ) ) {
					_Log.LogErrorMessage( frameReceived, "N(r) Error", "The N(r) sequence number in the received frame is invalid. Disconnecting Node", null );
                   
					OnResetRequiredBecauseOfHDLCError();
				}
				else {
					OnSupervisoryFrame( frameReceived, function );
				} 
            }
            else if( UnnumberedFrame.ControlByteIsUnnumberedFrame( controlByte ) ) {
                UnnumberedFrame.UnnumberedCommand response = UnnumberedFrame.ParseCommand( controlByte );
                // Unnumbered frames carry no sequence numbers, so neither counter is touched.
                byte[] iFieldLocalCopy = HDLCFrameBase.ParseIField( frameData );

                OnUnnumberedFrame( frameReceived, response, iFieldLocalCopy );
            }
            else if( InformationFrame.ControlByteIsInformationFrame( controlByte) ) {
                byte sendSequenceNumber = InformationFrame.ParseSendSequenceNumber( controlByte );

                // other info within the control byte
                byte receiveSequenceNumber = InformationFrame.ParseReceiveSequenceNumber( controlByte );

                // N(s) is checked before N(r), so V(r) has already advanced when the N(r) check
                // runs.
                bool bInSequence = ProcessSendSequenceNumber(sendSequenceNumber);
                if( !ProcessReceiveSequenceNumber(receiveSequenceNumber ) ) {
                    _Log.LogErrorMessage( frameReceived, "N(r) Error", "The N(r) sequence number in the received frame is invalid. Disconnecting Node", null );

                    OnResetRequiredBecauseOfHDLCError();
                }
                else {
                    byte[] iFieldLocalCopy = HDLCFrameBase.ParseIField( frameData );

                    // An out-of-sequence information frame still has its N(r) applied, but its
                    // payload is dropped.
                    if( bInSequence ) OnInformationFrame( frameReceived, iFieldLocalCopy );
                }
            }
            else {
                // A control byte that matches no frame type reaches the caller of OnFrameReceived
                // as an exception.
                throw new Exception( String.Format( "Unknown frame type received: 0x{0:X2}", controlByte ) );
            }
        }

        byte[] IScheduledCommunicationConsumer.GetNextFrameToSend( out int responseTimeout ) {
            bool bSendDefaultPoll = false;
            bool bPollFlag = false;

            lock( _Lock ) {
                // Decided under the lock, but the hook below runs outside it.
                bSendDefaultPoll = ( _FrameToTransmit == null );
            }

            if( bSendDefaultPoll ) {
                // The subclass may queue a frame here via TransmitFrame; the second locked section
                // reads _FrameToTransmit again and sends that frame instead of the poll.
                bPollFlag = OnPreDefaultPoll();
            }

            lock (_Lock)
            {
                responseTimeout = _ResponseTimeout;

                if (_FrameToTransmit != null)
                {
                    HDLCFrameBase frame = _FrameToTransmit;

                    // Frames that need no acknowledgement are sent once and dropped. Others stay
                    // queued and marked as sent, so each later poll sends them again with the
                    // current counters until an N(r) releases them.
                    if (!frame.RequiresAcknowledgement)
                    {
                        _FrameToTransmit = null;
                        _FrameTransmitted = false;
                    }
                    else _FrameTransmitted = true;

                    return frame.GetBytes(_Address, _SendSequenceNumber, _ReceiveSequenceNumber);
                }
                else if(bPollFlag)
                {
                    // V(r) is passed for the RR, so an idle poll still reports what has been
                    // received.
                    return SupervisoryFrame.RR.GetBytes(_Address, _SendSequenceNumber, _ReceiveSequenceNumber);
                }
                else return null;
            }
        }

        public virtual bool WaitForTimeout {
            get { return false; }
        }
        uint IScheduledCommunicationConsumer.GetMinimumScheduleDelay()
        {
            return this.MinimumScheduleDelay;
        }

        void IScheduledCommunicationConsumer.OnReceiveTimeout()
        {
            OnReceiveTimeout();
        }

        void IScheduledCommunicationConsumer.OnInvalidFrameReceived()
        {
            OnInvalidFrame();
        }

        byte IScheduledCommunicationConsumer.GetAddress()
        {
            return Address;
        }

        AISGProtocolVersion IScheduledCommunicationConsumer.GetProtocolVersion()
        {
            return ProtocolVersion;
        }

        /// <summary>
        /// Returning true makes an idle poll send an RR; by default an idle poll sends nothing.
        /// </summary>
        protected virtual bool OnPreDefaultPoll() {
            return false;
        }

        protected virtual void OnSupervisoryFrame( DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function ) {
        }

        protected virtual void OnUnnumberedFrame( DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField ) {
        }

        protected virtual void OnInformationFrame( DateTime frameReceived, byte[] iField ) {
        }

        /// <summary>
        /// Queues one frame for the coming polls. A null frame is ignored, and queuing while
        /// another frame is pending throws, so check CanTransmitFrame first.
        /// </summary>
        protected void TransmitFrame( HDLCFrameBase frame ) {
            if( frame != null ) {
                lock( _Lock ) {
                    if( _FrameToTransmit != null ) {
                        throw new InvalidOperationException("A new frame can not be transmitted until the previous one is acknowleded.");
                    }

                    _FrameToTransmit = frame;
                }
            }
        }

        protected bool CanTransmitFrame {
            get { 
                lock( _Lock ) {
                    return (_FrameToTransmit == null);
                }
            }
        }

        /// <summary>
        /// Both counters restart at 0; the pending frame and its sent flag are left unchanged.
        /// </summary>
        protected void ResetProtocolState() {
            _SendSequenceNumber = 0;
            _ReceiveSequenceNumber = 0;
        }
    }
}
