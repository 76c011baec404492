/*
 * Runs the controller side of an AISG 2.0 link to one device as a state machine layered on an HDLC
 * node. Each HDLC callback from the base class, and each public Connect or Disconnect call, is
 * forwarded to the current nested state object. That state may send frames and replace itself
 * through ChangeState. A connection starts with address assignment (broadcast scans, then an
 * assignment frame answered by XID), then sends an SNRM answered by UA, after which information
 * frames reach OnMessageReceived; a DISC answered by UA ends it. Timeouts lead to a timed-out
 * state from which Connect starts over, and lifecycle changes are raised as events through
 * AsyncEvents.
 */
using System;
using Gardezo.AisgLibrary.Hdlc;
using Gardezo.AisgLibrary.Hdlc.Frames;

namespace Gardezo.AisgLibrary.Aisg20;

/// <summary>
/// Provides methods to establish and manage connections between two AISG2.0 compliant nodes.
/// </summary>
public abstract class AISG20Transport : HDLCNode
{
    /// <summary>
    /// Connected and Disconnected are raised when those states are entered. ConnectTimeout and
    /// Timeout are raised only when ChangeState enters the timed-out state from address assignment
    /// or from the connected state, respectively.
    /// </summary>
    public event EventHandler Connected;
    public event EventHandler Disconnected;
    public event EventHandler ConnectTimeout;
    public event EventHandler Timeout;

    private AISGLog _Log;
    /// <summary>
    /// Sent in the address assignment frame, and the source of UniqueID, UniqueIDString, VendorCode
    /// and SerialNumber.
    /// </summary>
    protected byte[] _UniqueIdentifier;
    /// <summary>
    /// The current state receives every forwarded call; after construction, only ChangeState
    /// replaces it.
    /// </summary>
    private AISG20State _State;

    public AISG20Transport(AISGLog log, byte[] uniqueIdentifier, byte address)
        : base(log)
    {
        _Log = log;
        _UniqueIdentifier = uniqueIdentifier;
        // _Address is not declared here, so it belongs to the base node; address assignment later
        // sends n.Address in its assignment frame.
        _Address = address;

        // A new transport starts uninitialised, where only Connect has any effect.
        _State = new AISG20Uninitialised();
    }

    /// <summary>
    /// Builds the identifier as the ASCII bytes of the vendor code followed by the serial number.
    /// For example, "AB" and "123" give the five bytes of "AB123"; non-ASCII characters become '?'.
    /// </summary>
    public AISG20Transport(AISGLog log, string vendorCode, string serialNumber, byte address)
        : this(log, System.Text.Encoding.ASCII.GetBytes(vendorCode + serialNumber), address)
    {
    }

    /// <summary>
    /// Replaces the current state and runs the new state's EnterState, raising a timeout event
    /// first when the move is into the timed-out state.
    /// </summary>
    private void ChangeState(AISG20State state)
    {
        if(state is AISG20TimedOut)
        {
            System.Console.WriteLine("[AISG20Transport] Timeout!");

            // The old state is tested before it is overwritten, so the event depends on where the
            // timeout came from. Timeouts during the SNRM or DISC exchanges raise neither event.
            if(_State is AISG20AssignAddress)
            {
                AsyncEvents.Raise(ConnectTimeout, this, EventArgs.Empty);
            }
            else if(_State is AISG20Connected)
            {
                AsyncEvents.Raise(Timeout, this, EventArgs.Empty);
            }
        }

        // EnterState runs after the assignment, so any frame it sends or event it raises happens
        // with the new state already current.
        this._State = state;
        _State.EnterState(this);
    }

    /// <summary>
    /// ProtocolVersion
    /// </summary>
    public override AISGProtocolVersion ProtocolVersion
    {
        get { return AISGProtocolVersion.AISG20; }
    }

    /// <summary>
    /// Gets the unique identifier (vendor code and serial number) of this device.
    /// </summary>
    public byte[] UniqueID
    {
        get { return _UniqueIdentifier; }
    }

    public string UniqueIDString
    {
        get { return System.Text.Encoding.ASCII.GetString(UniqueID); }
    }

    public string VendorCode
    {
        // Takes the first two characters of the identifier string as the vendor code; Substring
        // throws if that string is shorter than two characters.
        get { return AISGUtil.UniqueIdentifierToString(_UniqueIdentifier).Substring(0, 2); }
    }

    public string SerialNumber
    {
        // Everything after the first two characters; this is empty when the string is exactly two
        // characters long.
        get { return AISGUtil.UniqueIdentifierToString(_UniqueIdentifier).Substring(2); }
    }

    /// <summary>
    /// Establishes a connection with this device.
    /// </summary>
    public void Connect()
    {
        // The effect depends on the state. Connect starts address assignment from uninitialised,
        // disconnected or timed-out, throws while disconnecting, and does nothing while connecting
        // or connected.
        _State.Connect(this);
    }

    public bool IsConnected
    {
        get { return _State is AISG20Connected; }
    }

    /// <summary>
    /// Disconnects from this device.
    /// </summary>
    public void Disconnect()
    {
        // Sends DISC only when connected; it throws during address assignment or the SNRM
        // exchange, and does nothing in the remaining states.
        _State.Disconnect(this);
    }

    /// <summary>
    /// Handles an invalid frame being received.
    /// </summary>
    protected override void OnInvalidFrame()
    {
        _State.OnInvalidFrame(this);
    }

    /// <summary>
    /// Handles a receive frame timeout.
    /// </summary>
    protected override void OnReceiveTimeout()
    {
        _State.OnReceiveTimeout(this);
    }

    /// <summary>
    /// Handles a supervisory frame being received.
    /// </summary>
    protected override void OnSupervisoryFrame(DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
    {
        _State.OnSupervisoryFrame(this, frameReceived, function);
    }

    /// <summary>
    /// Handles an unnumbered frame being received.
    /// </summary>
    protected override void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
    {
        _State.OnUnnumberedFrame(this, frameReceived, response, iField);
    }

    /// <summary>
    /// Handles an information frame being received.
    /// </summary>
    protected override void OnInformationFrame(DateTime frameReceived, byte[] iField)
    {
        _State.OnInformationFrame(this, frameReceived, iField);
    }

    protected override bool OnPreDefaultPoll()
    {
        // Only the connected state returns true; every other state returns false. Address
        // assignment uses this hook to pace its scan and assignment frames.
        return _State.OnPreDefaultPoll(this);
    }

    protected override void OnResetRequiredBecauseOfHDLCError()
    {
        _State.OnResetRequiredBecauseOfHDLCError(this);
    }

    protected void SendMessage(byte[] data)
    {
        // Only the timed-out state is refused; in every other state the frame is handed to
        // TransmitFrame.
        if(_State is AISG20TimedOut)
        {
            throw new AISGException("Device timed out.");
        }

        InformationFrame frame = new InformationFrame();
        frame.IField.Write(data);
        TransmitFrame(frame);
    }

    /// <summary>
    /// Receives the I-field of each information frame that arrives while connected.
    /// </summary>
    protected abstract void OnMessageReceived(byte[] data);

    /// <summary>
    /// While connected, called with a description and the frame's I-field for DM, FRMR or any other
    /// unnumbered frame. It is called with null data on a receive timeout when no poll is
    /// outstanding.
    /// </summary>
    protected abstract void OnErrorReceived(string error, byte[] data);

    private void RaiseConnectedEvent()
    {
        AsyncEvents.Raise(Connected, this, EventArgs.Empty);
    }

    private void RaiseDisconnectedEvent()
    {
        AsyncEvents.Raise(Disconnected, this, EventArgs.Empty);
    }

    /// <summary>
    /// Provides an implementation of an AISG20 HDLC message stream state.
    /// </summary>
    private abstract class AISG20State
    {
        protected AISG20State()
        {
        }

        /// <summary>
        /// Every hook defaults to doing nothing, so a state overrides only the events it reacts to,
        /// and unhandled calls and frames are dropped.
        /// </summary>
        public virtual void EnterState(AISG20Transport n)
        {
        }

        public virtual void Connect(AISG20Transport n)
        {
        }

        public virtual void Disconnect(AISG20Transport n)
        {
        }

        public virtual void OnInvalidFrame(AISG20Transport n)
        {
        }

        public virtual void OnReceiveTimeout(AISG20Transport n)
        {
        }

        public virtual void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {
        }

        public virtual void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
        }

        public virtual void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
        {
        }

        public virtual bool OnPreDefaultPoll(AISG20Transport n)
        {
            return false;
        }

        public virtual void OnResetRequiredBecauseOfHDLCError(AISG20Transport n)
        {
        }
    }

    /// <summary>
    /// Connect to a device; will be used to assign address.
    /// </summary>
    private class AISG20AssignAddress : AISG20State
    {
        /// <summary>
        /// Counts down through the startup sequence. Positive values mean scans are still to be
        /// sent, zero means the assignment frame is next, and a negative value means the assignment
        /// has been sent and a reply is awaited.
        /// </summary>
        private int _StartupPollsCount;

        /// <summary>
        /// By default, two broadcast scans precede the address assignment.
        /// </summary>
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

        /// <summary>
        /// With the default of 2, the first poll sends a scan and leaves 1, and the second sends a
        /// scan and leaves 0. The third resets the protocol state, sends the assignment and leaves
        /// -1; later polls send nothing. The hook returns false in every case.
        /// </summary>
        public override bool OnPreDefaultPoll(AISG20Transport n)
        {
            if(_StartupPollsCount > 0)
            {
                // Every scan is built from the same fixed arguments and flagged as broadcast.
                UnnumberedFrame frame = FrameBuilders.DeviceScanBuilder.Build(new byte[0x1], new byte[] { 0xFF });
                frame.IsBroadcast = true;
                n.TransmitFrame(frame);
                --_StartupPollsCount;
            }
            else if(_StartupPollsCount == 0)
            {
                // The protocol state is reset first, so the assignment and the exchange after it
                // start from a reset HDLC state.
                n.ResetProtocolState();

                UnnumberedFrame assignFrame = FrameBuilders.AddressAssignmentBuilder.Build(n._UniqueIdentifier, n.Address);
                n._Log.LogControllerMessage(DateTime.Now, "Address Assignment", string.Format("Unique ID: {0}, Address: {1}", n.UniqueIDString, n.Address));
                n.TransmitFrame(assignFrame);
                --_StartupPollsCount;
            }

            return false;
        }

        public override void Disconnect(AISG20Transport n)
        {
            throw new InvalidOperationException("Connection in progress.");
        }

        public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {
            // Frames arriving before the assignment has been sent are ignored. Afterwards,
            // anything other than XID is only logged and the state stays unchanged.
            if(_StartupPollsCount < 0)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment", "A supervisory frame was received when a UA was expected.", null);
            }
        }

        public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            if(_StartupPollsCount < 0)
            {
                // An XID reply to the assignment moves on to the SNRM exchange, even though the
                // log text for other frames mentions UA.
                if(response == UnnumberedFrame.UnnumberedCommand.XID)
                {
                    n.ChangeState(new AISG20Connect());
                }
                else
                {
                    n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment",
                        string.Format("A frame of type {0} was received when a UA was expected.", response.ToString()), null);
                }
            }
        }

        public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
        {
            if(_StartupPollsCount < 0)
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To Address Assignment", "An information frame was received when a UA was expected.", null);
            }
        }

        public override void OnReceiveTimeout(AISG20Transport n)
        {
            // Timeouts during the scans are ignored. Only after the assignment does a timeout end
            // the attempt, and ChangeState then raises ConnectTimeout.
            if(_StartupPollsCount < 0)
            {
                n._Log.LogErrorMessage(System.DateTime.Now, "Receive Timeout", "AISG20AssignAddress.OnReceiveTimeout()", null);

                n.ChangeState(new AISG20TimedOut());
            }
        }

        public override void OnInvalidFrame(AISG20Transport n)
        {
            // An invalid frame after the assignment is handled exactly like a timeout, with the
            // same log entry and the same ConnectTimeout event.
            if(_StartupPollsCount < 0)
            {
                n._Log.LogErrorMessage(System.DateTime.Now, "Receive Timeout", "AISG20AssignAddress.OnReceiveTimeout()", null);

                n.ChangeState(new AISG20TimedOut());
            }
        }
    }

    /// <summary>
    /// Connect to a device; will be used when trying to reconnect to a device.
    /// </summary>
    private class AISG20Connect : AISG20State
    {
        public AISG20Connect()
        {
        }

        /// <summary>
        /// SNRM is sent as soon as this state is entered. A UA reply completes the connection, a
        /// timeout or invalid frame goes to timed-out without any timeout event, and other frames
        /// are only logged.
        /// </summary>
        public override void EnterState(AISG20Transport n)
        {
            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.SNRM);
            n.TransmitFrame(frame);
        }

        public override void Disconnect(AISG20Transport n)
        {
            throw new InvalidOperationException("Connection in progress.");
        }

        public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {
            n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM", "A supervisory frame was received when a UA was expected.", null);
        }

        public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            if(response == UnnumberedFrame.UnnumberedCommand.UA)
            {
                n.ChangeState(new AISG20Connected());
            }
            else
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM",
                    string.Format("A frame of type {0} was received when a UA was expected.", response.ToString()), null);
            }
        }

        public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
        {
            n._Log.LogErrorMessage(frameReceived, "Invalid Response To SNRM", "An information frame was received when a UA was expected.", null);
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
    /// Connected to a device.
    /// </summary>
    private class AISG20Connected : AISG20State
    {
        /// <summary>
        /// _Poll marks a default poll that no supervisory or information frame has answered yet.
        /// _PollRetries counts consecutive receive timeouts while that flag is set.
        /// </summary>
        private bool _Poll;
        private short _PollRetries;
        private const short MAX_RETRIES = 5;

        public AISG20Connected()
        {
        }

        public override void EnterState(AISG20Transport n)
        {
            // Because Connected is raised from EnterState, the new state is already current and
            // IsConnected already reports true.
            n.RaiseConnectedEvent();
        }

        public override void Disconnect(AISG20Transport n)
        {
            n.ChangeState(new AISG20Disconnect());
        }

        public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {
            if(_Poll)
            {
                _PollRetries = 0;
                _Poll = false;
            }
        }

        public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            // DM and FRMR both end the link locally: the error is logged and passed to
            // OnErrorReceived, and the state becomes disconnected, which raises Disconnected. No
            // DISC is sent.
            if(response == UnnumberedFrame.UnnumberedCommand.DM)
            {
                var errorString = string.Format(
                    "The node at address {0}, Vendor Code {1}, Serial Number {2} responded with a Disconnected Mode response, indicating it considers itself disconnected.",
                    n.Address, n.VendorCode, n.SerialNumber);
                n._Log.LogErrorMessage(frameReceived, "DM Received", errorString, null);
                n.OnErrorReceived(errorString, iField);
                n.ChangeState(new AISG20Disconnected());
            }
            else if(response == UnnumberedFrame.UnnumberedCommand.FRMR)
            {
                var errorString = string.Format("The node at address {0}, Vendor Code {1}, Serial Number {2} responded with a frame error. Disconnecting", n.Address, n.VendorCode, n.SerialNumber);
                n._Log.LogErrorMessage(frameReceived, "FRMR Received", errorString, null);
                n.OnErrorReceived(errorString, iField);
                n.ChangeState(new AISG20Disconnected());
            }
            else
            {
                // Any other unnumbered frame is logged and reported the same way but leaves the
                // connection in place.
                var errorString = string.Format(
                    "The node at address {0}, Vendor Code {1}, Serial Number {2} responded with a frame of type {3}.",
                    n.Address, n.VendorCode, n.SerialNumber, response.ToString());
                n._Log.LogErrorMessage(frameReceived, "Unexpected Frame Type Received", errorString, null);
                n.OnErrorReceived(errorString, iField);
            }
        }

        public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
        {
            // Any information frame counts as an answer to the outstanding poll, so the retry
            // count is reset before the payload is delivered.
            if(_Poll)
            {
                _PollRetries = 0;
                _Poll = false;
            }

            n.OnMessageReceived(iField);
        }

        public override bool OnPreDefaultPoll(AISG20Transport n)
        {
            // Marks a poll as outstanding and returns true for every poll while connected.
            _Poll = true;
            return true;
        }

        public override void OnReceiveTimeout(AISG20Transport n)
        {
            if(_Poll)
            {
                // Retries first exceed MAX_RETRIES on the sixth consecutive unanswered poll
                // timeout. Counts 1 to 5 are tolerated; at 6 the state becomes timed-out and
                // ChangeState raises Timeout.
                _PollRetries++;

                if(_PollRetries > MAX_RETRIES)
                {
                    System.Console.WriteLine("POLL TIMEOUT");
                    n.ChangeState(new AISG20TimedOut());

                    // This clears the flag on this instance, which is no longer the current state
                    // after ChangeState.
                    _Poll = false;
                }
            }
            else
            {
                // A timeout with no poll outstanding is reported and ends the link at once,
                // without retries.
                n.OnErrorReceived("Receive Timeout", null);
                n.ChangeState(new AISG20TimedOut());
            }
        }
    }

    /// <summary>
    /// Disconnect from a device.
    /// </summary>
    private class AISG20Disconnect : AISG20State
    {
        public AISG20Disconnect()
        {
        }

        /// <summary>
        /// Logs and sends DISC on entry. Only a UA reply leads to disconnected; a timeout or
        /// invalid frame goes to timed-out, which raises no timeout event from this state.
        /// </summary>
        public override void EnterState(AISG20Transport n)
        {
            n._Log.LogControllerMessage(DateTime.Now, "Disconnect", string.Format("Unique ID: {0}, Address: {1}", n.UniqueIDString, n.Address));

            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.DISC);
            n.TransmitFrame(frame);
        }

        public override void Connect(AISG20Transport n)
        {
            throw new InvalidOperationException("Disconnection in progress.");
        }

        public override void OnSupervisoryFrame(AISG20Transport n, DateTime frameReceived, SupervisoryFrame.SupervisoryFunction function)
        {
            n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC", "A supervisory frame was received when a UA was expected.", null);
        }

        public override void OnUnnumberedFrame(AISG20Transport n, DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            if(response == UnnumberedFrame.UnnumberedCommand.UA)
            {
                n.ChangeState(new AISG20Disconnected());
            }
            else
            {
                n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC",
                    string.Format("A frame of type {0} was received when a UA was expected.", response.ToString()), null);
            }
        }

        public override void OnInformationFrame(AISG20Transport n, DateTime frameReceived, byte[] iField)
        {
            n._Log.LogErrorMessage(frameReceived, "Invalid Response To DISC", "An information frame was received when a UA was expected.", null);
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
    /// Disconnected from a device.
    /// </summary>
    private class AISG20Disconnected : AISG20State
    {
        public AISG20Disconnected()
        {
        }

        public override void EnterState(AISG20Transport n)
        {
            // Disconnected is raised both after a UA reply to DISC and after DM or FRMR while
            // connected.
            n.RaiseDisconnectedEvent();
        }

        public override void Connect(AISG20Transport n)
        {
            // Reconnecting always starts over with address assignment and its default two scans.
            n.ChangeState(new AISG20AssignAddress());
        }
    }

    /// <summary>
    /// Communicating with a device that has timed out.
    /// </summary>
    private class AISG20TimedOut : AISG20State
    {
        /// <summary>
        /// Ignores every frame and poll, and SendMessage refuses to send in this state; only
        /// Connect leaves it.
        /// </summary>
        public AISG20TimedOut()
        {
        }

        public override void Connect(AISG20Transport n)
        {
            n.ChangeState(new AISG20AssignAddress());
        }
    }
    
    /// <summary>
    /// Uninitialised state.
    /// </summary>
    private class AISG20Uninitialised : AISG20State
    {
        /// <summary>
        /// This is the initial state set by the constructor. Like disconnected and timed-out, it
        /// leaves only through Connect, but it raises no event when entered.
        /// </summary>
        public AISG20Uninitialised()
        {
        }

        public override void Connect(AISG20Transport n)
        {
            n.ChangeState(new AISG20AssignAddress());
        }
    }
}
