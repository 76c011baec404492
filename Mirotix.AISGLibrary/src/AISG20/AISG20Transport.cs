/*
 * Runs an AISG 2.0 link session to one device on top of an HDLC node, using a state pattern. The
 * public Connect and Disconnect calls and every HDLC callback are forwarded to the current nested
 * state object. That object decides which frames to transmit and when to switch states.
 * ChangeState is the only place the state is replaced, and it calls EnterState on the new state,
 * which is where SNRM and DISC frames go out and where the Connected and Disconnected events fire.
 * A connection moves from address assignment (broadcast scans, then XID) to SNRM, then Connected,
 * then DISC, then Disconnected, with timeouts leading to TimedOut. Subclasses receive payloads
 * through OnMessageReceived and OnErrorReceived and send them with SendMessage.
 */
using System;
using System.Text;
using Mirotix.AISG.Library.HDLC;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Frames.Commands;
using Mirotix.AISG.Library.HDLC.Frames.Responses;
using Mirotix.AISG.Library.HDLC.Interfaces;
using Mirotix.AISG.Library.Util;
using Mirotix.AISG.Library.AISG20.FrameBuilders;

namespace Mirotix.AISG.Library.AISG20
{
    /// <summary>
    /// Abstract transport for one device; a subclass supplies the message and error handlers and
    /// gets a working connection lifecycle from the nested states below.
    /// </summary>
    public abstract class AISG20Transport : HDLCNode
    {
        /// <summary>
        /// Raised through AsyncEvents.Raise when the Connected state is entered.
        /// </summary>
        public event EventHandler Connected;
        /// <summary>
        /// Raised when the Disconnected state is entered, after a UA to DISC or after a DM or FRMR
        /// while connected.
        /// </summary>
        public event EventHandler Disconnected;
        /// <summary>
        /// Raised only when TimedOut is entered from the address-assignment state; timeouts from
        /// the SNRM or DISC states raise neither this nor Timeout.
        /// </summary>
        public event EventHandler ConnectTimeout;
        /// <summary>
        /// Raised only when TimedOut is entered from the Connected state.
        /// </summary>
        public event EventHandler Timeout;

        /// <summary>
        /// Kept here as well as being passed to the base class, because the nested states log
        /// through n._Log.
        /// </summary>
        private AISGLog _Log;

        /// <summary>
        /// Raw bytes sent in the XID address-assignment frame and shown in log messages.
        /// </summary>
        protected byte[] _UniqueIdentifier;
        public byte[] UniqueID
        {
            get { return _UniqueIdentifier; }
        }
        public string UniqueIDString
        {
            // Decodes the identifier bytes as ASCII; bytes above 0x7F come out as '?'.
            get { return ASCIIEncoding.ASCII.GetString(UniqueID); }
        }

        public string VendorCode
        {
            get
            {
                // Takes the first two characters of the identifier string, e.g. "AB1234" gives
                // "AB"; Substring throws if that string is shorter than two characters.
                return AISGUtil.UniqueIdentifierToString(_UniqueIdentifier).Substring(0, 2);
            }
        }
        public string SerialNumber
        {
            get
            {
                // Everything after the first two characters, e.g. "AB1234" gives "1234"; an
                // identifier of exactly two characters gives an empty string.
                return AISGUtil.UniqueIdentifierToString(_UniqueIdentifier).Substring(2);
            }
        }

        /// <summary>
        /// Current state object; it starts as Uninitialised and is only swapped by ChangeState.
        /// </summary>
        private AISG20State _State;

        /// <summary>
        /// No frames are sent here; nothing happens on the link until Connect is called. The
        /// address stored here is the one later sent in the XID assignment.
        /// </summary>
        public AISG20Transport(AISGLog log, byte[] uniqueIdentifier, byte address)
            : base(log)
        {
            _Log = log;
            _UniqueIdentifier = uniqueIdentifier;
            _Address = address;
            _State = new AISG20Uninitialised();
        }

        /// <summary>
        /// Builds the identifier by ASCII-encoding vendorCode + serialNumber, so "AB" and "1234"
        /// give six bytes; the VendorCode property only splits these back correctly when the vendor
        /// code is two characters.
        /// </summary>
        public AISG20Transport(AISGLog log, string vendorCode, string serialNumber, byte address)
            : this(log, Encoding.ASCII.GetBytes(vendorCode + serialNumber), address)
        {
        }

        /// <summary>
        /// The timeout checks must run before _State is overwritten, because the old state decides
        /// which event fires. Entering TimedOut from AssignAddress raises ConnectTimeout, and
        /// entering it from Connected raises Timeout.
        /// </summary>
        private void ChangeState(AISG20State state)
        {
            if (typeof(AISG20TimedOut).IsInstanceOfType(state))
            {
                Console.WriteLine("[AISG20Transport] Timeout!");
                if (typeof(AISG20AssignAddress).IsInstanceOfType(_State))
                {
                    AsyncEvents.Raise(ConnectTimeout, this, EventArgs.Empty);
                }
                else if (typeof(AISG20Connected).IsInstanceOfType(_State))
                {
                    AsyncEvents.Raise(Timeout, this, EventArgs.Empty);
                }
            }
            // The field is assigned before EnterState, so any callback or transition triggered
            // while entering already sees the new state.
            this._State = state;
            this._State.EnterState(this);
        }

        #region AbstractAISGTransport Methods

        public override AISGProtocolVersion ProtocolVersion
        {
            get { return AISGProtocolVersion.AISG20; }
        }

        protected abstract void OnMessageReceived(byte[] data);
        protected abstract void OnErrorReceived(string error, byte[] data);

        /// <summary>
        /// Starts address assignment from Uninitialised, TimedOut or Disconnected. It throws while
        /// a DISC is pending, and it does nothing in AssignAddress, Connect or Connected, because
        /// those states keep the base no-op.
        /// </summary>
        public void Connect()
        {
            _State.Connect(this);
        }

        public bool IsConnected
        {
            // True only while the Connected state is current; the states that are still connecting
            // or disconnecting report false.
            get { return typeof(AISG20Connected).IsInstanceOfType(_State); }
        }

        /// <summary>
        /// Moves Connected to the DISC state and throws during address assignment or SNRM; in every
        /// other state it does nothing.
        /// </summary>
        public void Disconnect()
        {
            _State.Disconnect(this);
        }

        #endregion

        #region AbstractHDLCNode Methods

        /// <summary>
        /// Each HDLC callback below just forwards to the current state, so behaviour for a given
        /// event depends entirely on which state object is active.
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

        protected override bool OnPreDefaultPoll()
        {
            // Only Connected returns true; AssignAddress may transmit its own frame but still
            // returns false, as does every state using the base default.
            return _State.OnPreDefaultPoll(this);
        }

        protected override void OnResetRequiredBecauseOfHDLCError()
        {
            // No state overrides this handler, so in the states shown it has no effect.
            _State.OnResetRequiredBecauseOfHDLCError(this);
        }

        #endregion
        /// <summary>
        /// Only the TimedOut state is rejected with an AISGException; in any other state the data
        /// is wrapped in a new information frame and transmitted.
        /// </summary>
        protected void SendMessage(byte[] data)
        {
            if (typeof(AISG20TimedOut).IsInstanceOfType(_State))
            {
                throw new AISGException("Device timed out.");
            }
            InformationFrame iFrame = new InformationFrame();
            iFrame.IField.Write(data);
            TransmitFrame(iFrame);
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
        /// Counts down _StartupPollsCount on each pre-poll. With the default of 2, the first two
        /// polls (counts 2 and 1) each send a broadcast device scan. The third poll (count 0)
        /// resets protocol state, sends the XID address assignment and leaves the count at -1.
        /// After that no poll sends anything, and incoming frames and timeouts are only acted on
        /// while the count is negative.
        /// </summary>
        private class AISG20AssignAddress : AISG20State
        {
            int _StartupPollsCount;

            public AISG20AssignAddress()
                : this(2)
            {
            }

            public AISG20AssignAddress(int startupPolls)
            {
                _StartupPollsCount = startupPolls;
            }

            public override void EnterState(AISG20Transport n)
            {
            }

            public override bool OnPreDefaultPoll(AISG20Transport n)
            {
                if (_StartupPollsCount > 0)
                {
                    // The scan frame is flagged as broadcast before transmission.
                    UnnumberedFrame scanFrame = DeviceScanBuilder.Build(new byte[1], new byte[] { 0xff });
                    scanFrame.IsBroadcast = true;
                    n.TransmitFrame(scanFrame);
                    _StartupPollsCount--;
                }
                else if (_StartupPollsCount == 0)
                {
                    // Protocol state is reset immediately before the XID is transmitted, so the
                    // assignment starts from a fresh HDLC state.
                    n.ResetProtocolState();
                    UnnumberedFrame xidFrame = AddressAssignmentBuilder.Build(n._UniqueIdentifier, n.Address);
                    n._Log.LogControllerMessage(DateTime.Now, "Address Assignment", "Unique ID: " + n.UniqueIDString + ", Address: " + n.Address);
                    n.TransmitFrame(xidFrame);
                    _StartupPollsCount--;
                }
                // Always false, whether or not a frame was sent on this poll.
                return false;
            }

            public override void Disconnect(AISG20Transport n)
            {
                throw new InvalidOperationException("Connection in progress.");
            }

            public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                // Frames arriving during the scan phase (count still 0 or more) are ignored
                // without logging.
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment",
                        "A supervisory frame was received when a UA was expected.", null);
                }
            }

            public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                if (_StartupPollsCount < 0)
                {
                    // An XID reply completes assignment and moves to the Connect state, whose
                    // EnterState sends SNRM. Any other unnumbered reply is only logged, so the
                    // state stays put until a timeout.
                    if (response == UnnumberedFrame.UnnumberedCommand.XID)
                        n.ChangeState(new AISG20Connect());
                    else
                        n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment", "A frame of type " + response +
                            " was received when a UA was expected.", null);
                }
            }

            public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
            {
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment",
                        "An information frame was received when a UA was expected.", null);
                }
            }

            public override void OnReceiveTimeout(AISG20Transport n)
            {
                // Timeouts during the scan phase are ignored; after the XID is sent, one timeout
                // moves to TimedOut and raises ConnectTimeout.
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(DateTime.Now, "Receive Timeout", "AISG20AssignAddress.OnReceiveTimeout()", null);
                    n.ChangeState(new AISG20TimedOut());
                }
            }

            public override void OnInvalidFrame(AISG20Transport n)
            {
                // Treated the same as a receive timeout once the XID has been sent, including the
                // same log title.
                if (_StartupPollsCount < 0)
                {
                    n._Log.LogErrorMessage(DateTime.Now, "Receive Timeout", "AISG20AssignAddress.OnReceiveTimeout()", null);
                    n.ChangeState(new AISG20TimedOut());
                }
            }
        }

        /// <summary>
        /// Sends SNRM on entry and waits for UA. Supervisory and information frames are logged and
        /// ignored, and a timeout or invalid frame moves to TimedOut without raising any event.
        /// </summary>
        private class AISG20Connect : AISG20State
        {
            public AISG20Connect()
            {
            }

            public override void EnterState(AISG20Transport n)
            {
                UnnumberedFrame snrmFrame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.SNRM);
                n.TransmitFrame(snrmFrame);
            }

            public override void Disconnect(AISG20Transport n)
            {
                throw new InvalidOperationException("Connection in progress.");
            }

            public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM",
                    "A supervisory frame was received when a UA was expected.", null);
            }

            public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                // UA completes the handshake; entering Connected raises the Connected event.
                if (response == UnnumberedFrame.UnnumberedCommand.UA)
                    n.ChangeState(new AISG20Connected());
                else
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM", "A frame of type " + response +
                        " was received when a UA was expected.", null);
            }

            public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM",
                    "An information frame was received when a UA was expected.", null);
            }

            public override void OnReceiveTimeout(AISG20Transport n)
            {
                n.ChangeState(new AISG20TimedOut());
            }

            public override void OnInvalidFrame(AISG20Transport n)
            {
                n.ChangeState(new AISG20TimedOut());
            }
        }

        /// <summary>
        /// Passes received information frames to the subclass and tracks poll replies. _Poll is set
        /// when a poll is about to go out, and _PollRetries counts consecutive receive timeouts
        /// since the last reply.
        /// </summary>
        private class AISG20Connected : AISG20State
        {
            bool _Poll = false;
            short _PollRetries = 0;
            const short MAX_RETRIES = 5;

            public AISG20Connected()
                : base()
            {
            }

            public override void EnterState(AISG20Transport n)
            {
                n.RaiseConnectedEvent();
            }

            public override void Disconnect(AISG20Transport n)
            {
                n.ChangeState(new AISG20Disconnect());
            }

            public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                // Any supervisory reply to an outstanding poll clears the retry count.
                if (_Poll)
                {
                    _PollRetries = 0;
                    _Poll = false;
                }
            }

            public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                string error;
                // A DM or FRMR reply is reported to the subclass and moves to Disconnected,
                // raising Disconnected without sending DISC. The DM branch returns early, while
                // the FRMR branch relies on the else, so both end in the same place.
                if (response == UnnumberedFrame.UnnumberedCommand.DM)
                {
                    error = "The node at address " + n.Address + ", Vendor Code " + n.VendorCode + ", Serial Number " + n.SerialNumber +
                        " responded with a Disconnected Mode response, indicating it considers itself disconnected.";
                    n._Log.LogErrorMessage(frameReceived, "DM Received", error, null);
                    n.OnErrorReceived(error, iField);
                    n.ChangeState(new AISG20Disconnected());
                    return;
                }
                if (response == UnnumberedFrame.UnnumberedCommand.FRMR)
                {
                    error = "The node at address " + n.Address + ", Vendor Code " + n.VendorCode + ", Serial Number " + n.SerialNumber +
                        " responded with a frame error. Disconnecting";
                    n._Log.LogErrorMessage(frameReceived, "FRMR Received", error, null);
                    n.OnErrorReceived(error, iField);
                    n.ChangeState(new AISG20Disconnected());
                }
                else
                {
                    // Any other unnumbered type is logged and reported, but the connection stays
                    // up.
                    error = "The node at address " + n.Address + ", Vendor Code " + n.VendorCode + ", Serial Number " + n.SerialNumber +
                        " responded with a frame of type " + response + ".";
                    n._Log.LogErrorMessage(frameReceived, "Unexpected Frame Type Received", error, null);
                    n.OnErrorReceived(error, iField);
                }
            }

            public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
            {
                // Data received while a poll is outstanding counts as the poll reply and resets
                // the retry count before the payload is handed to the subclass.
                if (_Poll)
                {
                    _PollRetries = 0;
                    _Poll = false;
                }
                n.OnMessageReceived(iField);
            }

            public override bool OnPreDefaultPoll(AISG20Transport n)
            {
                // Every pre-poll marks a poll outstanding, so a timeout after it is counted as a
                // retry rather than treated as fatal.
                _Poll = true;
                return true;
            }

            public override void OnReceiveTimeout(AISG20Transport n)
            {
                if (_Poll)
                {
                    // _Poll stays set between tolerated timeouts, so the count keeps rising until
                    // a reply arrives. Timeouts 1 to 5 are tolerated; on the sixth, _PollRetries
                    // is 6, which is greater than MAX_RETRIES, and the state moves to TimedOut,
                    // raising Timeout.
                    _PollRetries += 1;
                    if (_PollRetries > MAX_RETRIES)
                    {
                        Console.WriteLine("POLL TIMEOUT");

                        n.ChangeState(new AISG20TimedOut());

                        _Poll = false;
                    }
                    return;
                }

                // If there was no poll, still time out but let the device know.
                n.OnErrorReceived("Receive Timeout", null);
                // Reached only when no poll is outstanding; the subclass gets "Receive Timeout"
                // with null data before the state changes.
                n.ChangeState(new AISG20TimedOut());
            }
        }

        /// <summary>
        /// Logs and sends DISC on entry, then waits for UA. Connect is refused while this is
        /// pending, and a timeout or invalid frame ends in TimedOut without any event.
        /// </summary>
        private class AISG20Disconnect : AISG20State
        {
            public AISG20Disconnect()
            {
            }

            public override void EnterState(AISG20Transport n)
            {
                n._Log.LogControllerMessage(DateTime.Now, "Disconnect", "Unique ID: " + n.UniqueIDString + ", Address: " + n.Address);
                UnnumberedFrame snrmFrame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.DISC);
                n.TransmitFrame(snrmFrame);
            }

            public override void Connect(AISG20Transport n)
            {
                throw new InvalidOperationException("Disconnection in progress.");
            }

            public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC",
                    "A supervisory frame was received when a UA was expected.", null);
            }

            public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
                // UA confirms the disconnect and moves to Disconnected, which raises the
                // Disconnected event.
                if (response == UnnumberedFrame.UnnumberedCommand.UA)
                    n.ChangeState(new AISG20Disconnected());
                else
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC", "A frame of type " + response +
                        " was received when a UA was expected.", null);
            }

            public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC",
                    "An information frame was received when a UA was expected.", null);
            }

            public override void OnReceiveTimeout(AISG20Transport n)
            {
                n.ChangeState(new AISG20TimedOut());
            }

            public override void OnInvalidFrame(AISG20Transport n)
            {
                n.ChangeState(new AISG20TimedOut());
            }
        }

        /// <summary>
        /// Raises Disconnected on entry; a later Connect starts over with a fresh AssignAddress, so
        /// the scan counter is back at 2.
        /// </summary>
        private class AISG20Disconnected : AISG20State
        {
            public AISG20Disconnected()
                : base()
            {
            }

            public override void EnterState(AISG20Transport n)
            {
                n.RaiseDisconnectedEvent();
            }

            public override void Connect(AISG20Transport n)
            {
                n.ChangeState(new AISG20AssignAddress());
            }
        }

        /// <summary>
        /// Base state where every handler is a no-op and OnPreDefaultPoll returns false; each
        /// concrete state overrides only the events it reacts to.
        /// </summary>
        private abstract class AISG20State
        {
            public virtual void EnterState(AISG20Transport n) { }
            public virtual void Connect(AISG20Transport n) { }
            public virtual void Disconnect(AISG20Transport n) { }
            public virtual void OnInvalidFrame(AISG20Transport n) { }
            public virtual void OnReceiveTimeout(AISG20Transport n) { }
            public virtual void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived,
                SupervisoryFrame.SupervisoryFunction function)
            {
            }

            public virtual void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived,
                UnnumberedFrame.UnnumberedCommand response, byte[] iField)
            {
            }

            public virtual void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField) { }

            public virtual bool OnPreDefaultPoll(AISG20Transport n) { return false; }

            public virtual void OnResetRequiredBecauseOfHDLCError(AISG20Transport node) { }
        }

        /// <summary>
        /// Reached from AssignAddress, Connect, Connected or Disconnect. Only Connect does anything
        /// here, restarting address assignment; SendMessage throws while this state is current.
        /// </summary>
        private class AISG20TimedOut : AISG20State
        {
            public AISG20TimedOut()
                : base()
            {
            }

            public override void Connect(AISG20Transport n)
            {
                n.ChangeState(new AISG20AssignAddress());
            }
        }

        /// <summary>
        /// Initial state set by the constructor; it waits for Connect and then starts address
        /// assignment.
        /// </summary>
        private class AISG20Uninitialised : AISG20State
        {
            public AISG20Uninitialised()
                : base()
            {
            }

            public override void Connect(AISG20Transport n)
            {
                n.ChangeState(new AISG20AssignAddress());
            }
        }
    }
}
