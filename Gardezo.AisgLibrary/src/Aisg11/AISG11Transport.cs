/*
 * Runs an AISG 1.1 link to one node over HDLCNode as a state machine: each HDLCNode callback is
 * forwarded to the current AISG11State object, which decides what to transmit and which state
 * follows. Connect from the uninitialised, disconnected or timed-out state starts address
 * assignment, which broadcasts device scans on its first two polls and then an XID carrying the
 * unique identifier and address. A UA to that leads to the SNRM step, and a UA to SNRM reaches the
 * connected state and raises Connected. While connected, information frames go up through
 * OnMessageReceived, and DM, FRMR or a UA to the DISC sent by Disconnect lead to the disconnected
 * state and raise Disconnected. Receive timeouts, and invalid frames while SNRM or DISC is
 * pending, move to a timed-out state where SendMessage throws until Connect starts over.
 */
using System;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Hdlc;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;
using Gardezo.AisgLibrary.Aisg11.FrameBuilders;
using System.Text;

namespace Gardezo.AisgLibrary.Aisg11
{
    public abstract class AISG11Transport : HDLCNode
    {
        private AISGLog _Log;
        /// <summary>
        /// ASCII bytes of the identifier; the address assignment frame carries them, and VendorCode
        /// and SerialNumber split their string form.
        /// </summary>
        protected byte[] _UniqueIdentifier;
        /// <summary>
        /// Replaced only through ChangeState; every public operation and HDLC callback is delegated
        /// to it.
        /// </summary>
        private AISG11State _State;

        /// <summary>
        /// Raised through AsyncEvents when the connected state is entered, which happens only after
        /// a UA to SNRM.
        /// </summary>
        public event EventHandler Connected;
        /// <summary>
        /// Raised on entry to the disconnected state, after DM or FRMR while connected or a UA to
        /// DISC; a timeout does not raise it.
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// Called by the connected state with the I-field of each information frame.
        /// </summary>
        protected abstract void OnMessageReceived(byte[] data);
        /// <summary>
        /// Called while connected for DM, FRMR and any other unnumbered frame, and for a receive
        /// timeout with no poll outstanding, where data is null.
        /// </summary>
        protected abstract void OnErrorReceived(string error, byte[] data);

        public AISG11Transport(AISGLog log, byte[] uniqueIdentifier, byte address)
            : base(log)
        {
            Console.WriteLine("AISG11Transport: CONSTRUCT WITH ID = {0}", Encoding.ASCII.GetString(uniqueIdentifier));
            _Log = log;
            _UniqueIdentifier = uniqueIdentifier;
            // This is the address sent in the assignment; AddressAssignmentBuilder rejects 0 and
            // 255 only when that frame is built on a poll, not here.
            _Address = address;
            _State = new AISG11Uninitialised();
        }

        /// <summary>
        /// The identifier is the vendor code followed by the serial number as ASCII, so vendor "AB"
        /// and serial "123" give the five bytes of "AB123".
        /// </summary>
        public AISG11Transport(AISGLog log, string vendorCode, string serialNumber, byte address)
            : this(log, Encoding.ASCII.GetBytes(vendorCode + serialNumber), address)
        {
        }

        /// <summary>
        /// The field is set before EnterState runs, so entry actions such as sending SNRM or
        /// raising Connected already see the new state.
        /// </summary>
        private void ChangeState(AISG11State state)
        {
            _State = state;
            _State.EnterState(this);
        }

        public override AISGProtocolVersion ProtocolVersion { get { return AISGProtocolVersion.AISG11; } }

        public byte[] UniqueID { get { return _UniqueIdentifier; } }
        public string UniqueIDString { get { return Encoding.ASCII.GetString(UniqueID); } }

        /// <summary>
        /// Both split the same string at index 2: if it is "AB123", VendorCode is "AB" and
        /// SerialNumber "123"; a string shorter than two characters makes Substring throw.
        /// </summary>
        public string VendorCode { get { return AISGUtil.UniqueIdentifierToString(_UniqueIdentifier).Substring(0, 2); } }

        public string SerialNumber { get { return AISGUtil.UniqueIdentifierToString(_UniqueIdentifier).Substring(2); } }

        /// <summary>
        /// Starts address assignment from the uninitialised, disconnected or timed-out state,
        /// throws while DISC is pending, and does nothing while assigning, connecting or connected.
        /// </summary>
        public void Connect()
        {
            _State.Connect(this);
        }

        /// <summary>
        /// False during every handshake step and while DISC is pending; only the connected state
        /// counts.
        /// </summary>
        public bool IsConnected { get { return _State is AISG11Connected; } }

        /// <summary>
        /// Sends DISC only when connected, throws while address assignment or SNRM is in progress,
        /// and does nothing in any other state.
        /// </summary>
        public void Disconnect()
        {
            _State.Disconnect(this);
        }

        /// <summary>
        /// These callbacks only forward; each state overrides just the ones it reacts to, and the
        /// rest fall back to the empty defaults.
        /// </summary>
        protected override void OnInvalidFrame()
        {
            _State.OnInvalidFrame(this);
        }

        protected override void OnReceiveTimeout()
        {
            _State.OnReceiveTimeout(this);
        }

        protected override void OnSupervisoryFrame(DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {
            _State.OnSupervisoryFrame(this, frameReceived, function);
        }

        protected override void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            _State.OnUnnumberedFrame(this, frameReceived, response, iField);
        }

        protected override void OnInformationFrame(DateTime frameReceived, byte[] iField)
        {
            _State.OnInformationFrame(this, frameReceived, iField);
        }

        /// <summary>
        /// Only the connected state returns true, after marking a poll outstanding; the others
        /// return false, address assignment after possibly sending its own frame.
        /// </summary>
        protected override bool OnPreDefaultPoll()
        {
            return _State.OnPreDefaultPoll(this);
        }

        protected override void OnResetRequiredBecauseOfHDLCError()
        {
            _State.OnResetRequiredBecauseOfHDLCError(this);
        }

        /// <summary>
        /// Only the timed-out state is refused; in every other state, connected or not, the data is
        /// written into one information frame and handed to TransmitFrame.
        /// </summary>
        protected void SendMessage(byte[] data)
        {
            if (_State is AISG11TimedOut)
            {
                throw new AISGException("Device timed out.");
            }
            InformationFrame frame = new InformationFrame();
            frame.IField.Write(data);
            TransmitFrame(frame);
        }

        private void RaiseConnectedEvent()
        {
            AsyncEvents.Raise(Connected, this, EventArgs.Empty);
        }

        private void RaiseDisconnectedEvent()
        {
            AsyncEvents.Raise(Disconnected, this, EventArgs.Empty);
        }

        /// <summary>
        /// By default every state ignores the call and returns false from OnPreDefaultPoll; states
        /// keep no link to the transport and act on the instance n passed in.
        /// </summary>
        private abstract class AISG11State
        {
            public virtual void EnterState(AISG11Transport n) { }

            public virtual void Connect(AISG11Transport n) { }

            public virtual void Disconnect(AISG11Transport n) { }

            public virtual void OnInvalidFrame(AISG11Transport n) { }

            public virtual void OnReceiveTimeout(AISG11Transport n) { }

            public virtual void OnSupervisoryFrame(AISG11Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function) { }

            public virtual void OnUnnumberedFrame(AISG11Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField) { }

            public virtual void OnInformationFrame(AISG11Transport n, DateTime frameReceived, byte[] iField) { }

            public virtual bool OnPreDefaultPoll(AISG11Transport n) { return false; }

            public virtual void OnResetRequiredBecauseOfHDLCError(AISG11Transport n) { }
        }

        /// <summary>
        /// Starting state; only Connect reacts, moving to address assignment.
        /// </summary>
        private class AISG11Uninitialised : AISG11State
        {
            public AISG11Uninitialised()
            {
            }

            public override void Connect(AISG11Transport n)
            {
                n.ChangeState(new AISG11AssignAddress());
            }

        }//class AISG11Uninitialised

        /// <summary>
        /// _StartupPollsCount drives three phases: above zero each poll broadcasts a device scan,
        /// at zero the poll sends the address assignment, below zero the state waits for its UA.
        /// With the default of 2: scan (2 to 1), scan (1 to 0), assignment (0 to -1), then later
        /// polls send nothing.
        /// </summary>
        private class AISG11AssignAddress : AISG11State
        {
            private int _StartupPollsCount;

            public AISG11AssignAddress() : this(2)
            {
            }
            
            public AISG11AssignAddress(int startupPolls)
            {
                _StartupPollsCount = startupPolls;
            }

            public override void EnterState(AISG11Transport n)
            {
            }

            public override bool OnPreDefaultPoll(AISG11Transport n)
            {
                if (_StartupPollsCount > 0)
                {
                    // One-byte value and mask, so the builder's equal-length check passes; the
                    // broadcast flag is set here because the builder leaves it unset.
                    UnnumberedFrame frame = DeviceScanBuilder.Build(new byte[1], new byte[] { 255 });
                    frame.IsBroadcast = true;
                    n.TransmitFrame(frame);
                    _StartupPollsCount--;
                }
                else if (_StartupPollsCount == 0)
                {
                    n.ResetProtocolState();
                    // The frame pairs this node's unique identifier with n.Address; an address of
                    // 0 or 255 makes the builder throw inside this poll.
                    UnnumberedFrame frame = AddressAssignmentBuilder.Build(n._UniqueIdentifier, n.Address);
                    n.TransmitFrame(frame);
                    // Dropping to -1 makes this branch run once and switches the handlers below
                    // from ignoring frames to judging them.
                    _StartupPollsCount--;
                }

                return false;
            }


            public override void Disconnect(AISG11Transport n)
            {
                // Refused in every phase, even during the startup scans before the assignment is
                // sent.
                throw new InvalidOperationException("Connection in progress.");
            }

            public override void OnSupervisoryFrame(AISG11Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                // Replies during the startup scans are ignored; afterwards anything but a UA is
                // logged and the state stays put.
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment", "A supervisory frame was received when a UA was expected.", null);
                }
            }

            public override void OnUnnumberedFrame(AISG11Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                if (_StartupPollsCount < 0)
                {
                    if (response == UnnumberedFrame.UnnumberedCommand.UA)
                    {
                        // A UA to the assignment moves to AISG11Connect, whose entry sends SNRM at
                        // once.
                        n.ChangeState(new AISG11Connect());
                    }
                    else
                    {
                        n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment", string.Format("A frame of type {0} was received when a UA was expected.", response.ToString()), null);
                    }
                }
            }

            public override void OnInformationFrame(AISG11Transport n, DateTime frameReceived, byte[] iField)
            {
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment", "An information frame was received when a UA was expected.", null);
                }
            }

            /// <summary>
            /// In this state an invalid frame is only logged. A timeout after the assignment was
            /// sent is logged and moves to TimedOut.
            /// </summary>
            public override void OnReceiveTimeout(AISG11Transport n)
            {
                // While the startup scans are still counting down, a timeout is ignored.
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(DateTime.Now, "Receive Timeout", "AISG11AssignAddress.OnReceiveTimeout()", null);
                    n.ChangeState(new AISG11TimedOut());
                }
            }

            public override void OnInvalidFrame(AISG11Transport n)
            {
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(DateTime.Now, "Invalid Frame", "AISG11AsignAddress.OnInvalidFrame()", null);
                }
            }
        }//class AISG11AssignAddress

        /// <summary>
        /// Sends SNRM on entry and waits: a UA leads to the connected state, any other frame is
        /// logged and the UA is still awaited, and a timeout or invalid frame gives up to the
        /// timed-out state.
        /// </summary>
        private class AISG11Connect : AISG11State
        {
            public AISG11Connect()
            {
            }

            public override void EnterState(AISG11Transport n)
            {
                UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.SNRM);
                n.TransmitFrame(frame);
            }

            public override void Disconnect(AISG11Transport n)
            {
                throw new InvalidOperationException("Connection in progress.");
            }

            public override void OnSupervisoryFrame(AISG11Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM", "A supervisory frame was received when a UA was expected.", null);
            }

            public override void OnUnnumberedFrame(AISG11Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                if (response == UnnumberedFrame.UnnumberedCommand.UA)
                {
                    n.ChangeState(new AISG11Connected());
                }
                else
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM", string.Format("A frame of type {0} was received when a UA was expected.", response.ToString()), null);
                }
            }

            public override void OnInformationFrame(AISG11Transport n, DateTime frameReceived, byte[] iField)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM", "An information frame was received when a UA was expected.", null);
            }

            public override void OnReceiveTimeout(AISG11Transport n)
            {
                n.ChangeState(new AISG11TimedOut());
            }

            public override void OnInvalidFrame(AISG11Transport n)
            {
                n.ChangeState(new AISG11TimedOut());
            }
        }//class AISG11Connect

        /// <summary>
        /// _Poll is true from each pre-poll until a supervisory or information frame answers it.
        /// </summary>
        private class AISG11Connected : AISG11State
        {
            bool _Poll;

            public AISG11Connected()
            {
            }

            public override void EnterState(AISG11Transport n)
            {
                n.RaiseConnectedEvent();
            }

            public override void Disconnect(AISG11Transport n)
            {
                n.ChangeState(new AISG11Disconnect());
            }

            public override void OnSupervisoryFrame(AISG11Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                if (_Poll)
                {
                    _Poll = false;
                }
            }

            public override void OnUnnumberedFrame(AISG11Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                string errorMessage;
                // DM and FRMR end the link locally, moving straight to the disconnected state
                // without sending DISC; any other unnumbered frame is logged and reported but
                // leaves the link up.
                switch (response)
                {
                    case UnnumberedFrame.UnnumberedCommand.DM:
                        //The device believes we are disconnected.
                        errorMessage = string.Format("The node at address {0}, Vendor Code {1}, Serial Number {2} responded with a Disconnected Mode response, indicating it considers itself disconnected.", n.Address, n.VendorCode, n.SerialNumber);
                        n._Log.LogErrorMessage(frameReceived, "DM Received", errorMessage, null);
                        n.OnErrorReceived(errorMessage, iField);
                        n.ChangeState(new AISG11Disconnected());
                        break;
                    case UnnumberedFrame.UnnumberedCommand.FRMR:
                        //The device didn't like a response we sent and is disconnecting in response.
                        errorMessage = string.Format("The node at address {0}, Vendor Code {1}, Serial Number {2} responded with a frame error. Disconnecting", n.Address, n.VendorCode, n.SerialNumber);
                        n._Log.LogErrorMessage(frameReceived, "FRMR Received", errorMessage, null);
                        n.OnErrorReceived(errorMessage, iField);
                        n.ChangeState(new AISG11Disconnected());
                        break;
                    default:
                        //Since we are in a normal response mode we are not expecting any unnumbered frames.
                        errorMessage = string.Format("The node at address {0}, Vendor Code {1}, Serial Number {2} responded with a frame of type {3}.", n.Address, n.VendorCode, n.SerialNumber, response.ToString());
                        n._Log.LogErrorMessage(frameReceived, "Unexpected Frame Type Received", errorMessage, null);
                        n.OnErrorReceived(errorMessage, iField);
                        break;
                }
            }

            public override void OnInformationFrame(AISG11Transport n, DateTime frameReceived, byte[] iField)
            {
                if (_Poll)
                {
                    _Poll = false;
                }
                // The whole I-field goes to the subclass unchanged, whether or not it answered a
                // poll.
                n.OnMessageReceived(iField);
            }

            public override bool OnPreDefaultPoll(AISG11Transport n)
            {
                _Poll = true;
                return true;
            }

            public override void OnReceiveTimeout(AISG11Transport n)
            {
                // With a poll outstanding, no reply only prints to the console and moves to
                // TimedOut, so the subclass hears nothing and later SendMessage calls throw;
                // without one, OnErrorReceived gets "Receive Timeout" first.
                if (_Poll)
                {
                    Console.WriteLine("POLL TIMEOUT");
                    n.ChangeState(new AISG11TimedOut());
                    _Poll = false;
                }
                else
                {
                    n.OnErrorReceived("Receive Timeout", null);
                    n.ChangeState(new AISG11TimedOut());
                }
            }
        }//class AISG11Connected

        /// <summary>
        /// Sends DISC on entry; a UA leads to the disconnected state, other frames are logged and
        /// ignored, and a timeout or invalid frame moves to the timed-out state, so Disconnected is
        /// not raised then.
        /// </summary>
        private class AISG11Disconnect : AISG11State
        {
            public AISG11Disconnect()
            {
            }

            public override void EnterState(AISG11Transport n)
            {
                UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.DISC);
                n.TransmitFrame(frame);
            }

            public override void Connect(AISG11Transport n)
            {
                throw new InvalidOperationException("Disconnection in progress.");
            }

            public override void OnSupervisoryFrame(AISG11Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC", "A supervisory frame was received when a UA was expected.", null);
            }

            public override void OnUnnumberedFrame(AISG11Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                if (response == UnnumberedFrame.UnnumberedCommand.UA)
                {
                    Console.WriteLine("GOT RESPONSE TO DISCONNECT");
                    n.ChangeState(new AISG11Disconnected());
                }
                else
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC", string.Format("A frame of type {0} was received when a UA was expected.", response.ToString()), null);
                }
            }

            public override void OnInformationFrame(AISG11Transport n, DateTime frameReceived, byte[] iField)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC", "An information frame was received when a UA was expected.", null);
            }

            public override void OnReceiveTimeout(AISG11Transport n)
            {
                n._Log.LogErrorMessage(DateTime.Now, "Receive Timeout", "AISG11Disconnect.OnReceiveTimeout()", null);
                Console.WriteLine("AISG11Disconnect.ReceiveTimeout()");
                n.ChangeState(new AISG11TimedOut());
            }

            public override void OnInvalidFrame(AISG11Transport n)
            {
                n._Log.LogErrorMessage(DateTime.Now, "Invalid Frame", "AISG11Disconnect.OnInvalidFrame()", null);
                Console.WriteLine("AISG11Disconnect.OnInvalidFrame()");
                n.ChangeState(new AISG11TimedOut());
            }

        }//class AISG11Disconnect

        /// <summary>
        /// Raises Disconnected on entry; a later Connect restarts from address assignment with
        /// fresh startup scans.
        /// </summary>
        private class AISG11Disconnected : AISG11State
        {
            public AISG11Disconnected()
            {
            }

            public override void EnterState(AISG11Transport n)
            {
                n.RaiseDisconnectedEvent();
            }

            public override void Connect(AISG11Transport n)
            {
                n.ChangeState(new AISG11AssignAddress());
            }

        }//class AISG11Disconnected

        /// <summary>
        /// Reached after a timeout or a failed SNRM or DISC; raises no event, makes SendMessage
        /// throw, ignores Disconnect, and Connect restarts the whole address assignment.
        /// </summary>
        private class AISG11TimedOut : AISG11State
        {
            public AISG11TimedOut()
            {
            }

            public override void Connect(AISG11Transport n)
            {
                n.ChangeState(new AISG11AssignAddress());
            }
        }//class AISG11TimedOut
    }
}
