/*
 * Discovers AISG 2.0 devices at the broadcast address with a depth-first binary search over
 * identifier bits, sending at most one XID device scan frame per default poll. OnPreDefaultPoll
 * first sends an optional broadcast reset and waits 2000 ms, then sends the startup scans, then
 * walks a tree of Node objects held on _ScanLocation. The receive callbacks set
 * receivedFrameOrData, which the next poll reads to mark the branch just scanned as populated or
 * empty. Unless a vendor ID is given, a VIDNode tree first covers the 16 vendor bits, and each
 * vendor found there then gets its own Node tree over the remaining 136 bits. New identifiers
 * raise NodeDiscovered once each, and ScanComplete is raised on any poll that has no scan left to
 * send.
 */
using Gardezo.AisgLibrary.Aisg20.FrameBuilders;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using Gardezo.AisgLibrary.Hdlc;
using Gardezo.AisgLibrary.Internal.Hdlc;
using System;
using System.Collections.Generic;
using System.Text;
using AisgUser = Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg20.Scanner
{
    class AISG20Scanner : HDLCNode
    {
        /// <summary>
        /// 19 identifier bytes give 152 bits; 16 of them form the vendor part, which leaves 136 for
        /// the rest.
        /// </summary>
        const int MAX_ID_BYTE_LENGTH = 19;
        const int MAX_ID_LENGTH = MAX_ID_BYTE_LENGTH * 8;
        const int VENDOR_ID_LENGTH = 16;
        const int MAX_OTHER_LENGTH = MAX_ID_LENGTH - VENDOR_ID_LENGTH;
        /// <summary>
        /// Shared by every Node and read on each scan. It chooses between the RightToLeft layout,
        /// where the scanned bytes are reversed and bits count from the least significant end, and
        /// the left-to-right layout padded to 19 bytes.
        /// </summary>
        static ScanMode ScanMode;  // Switch this value to change the search method.

        const int RECEIVE_TIMEOUT = 200;
        const int MIN_SCHEDULE_PERIOD = 200; //ms

        AISGLog _Log;
        /// <summary>
        /// Path from the tree root down to the node whose two branches are tested next, which is
        /// the node at the top.
        /// </summary>
        private Stack<Node> _ScanLocation = new Stack<Node>();
        /// <summary>
        /// Vendor IDs completed in the VIDNode tree; _CurrentVendor indexes the one whose Node tree
        /// is being searched and starts at -1, before any.
        /// </summary>
        private List<byte[]> _FoundVendors = new List<byte[]>();
        private int _CurrentVendor = -1;
        /// <summary>
        /// Keyed by content through ByteArrayComparer, so a device that answers several scans is
        /// still reported only once.
        /// </summary>
        private SortedList<byte[], byte[]> _NodeIdentifiers = new SortedList<byte[], byte[]>(new ByteArrayComparer());
        private bool _SendResetBeforeScan;

        private bool receivedFrameOrData = false;               // Stop searching when a valid frame or unexpected data is received.
        private bool transmittedDeviceScan = false;             // Used to indicate that the last frame transmitted was a DeviceScan frame.
        private string m_receivedDescriptor = "";               // Diagnostic - logging purpose only
        private int startupPollsCount;                          // Counter for the Startup polls (series)
        private bool receivedInvalidFrame = false;
        /// <summary>
        /// Counts rescans of a deep branch after invalid frames; it is reset once a node has both
        /// of its children.
        /// </summary>
        private int nodeRetriesCount = 0;
        private double m_delayAfterReset = 2000.0;              // Define time for the device to Reset after a broadcast.
        private double m_resetTicks = 0;                        // Time the device is Reset after a broadcast.
        private bool m_waitAfterReset = false;                  // indicates device is resetting after a Broadcast

        /// <summary>
        /// startPolls sets how many startup scans come before the tree search. A vendorID skips the
        /// vendor search and starts a Node tree for that vendor at level -1.
        /// </summary>
        public AISG20Scanner(int startPolls, AISGLog theLog, bool sendResetBeforeScanning = false, byte[] vendorID = null)
           : base(theLog)
        {
            _Log = theLog;
            _Address = HDLCConstants.BROADCAST_ADDRESS;
            _SendResetBeforeScan = sendResetBeforeScanning;
            _MinimumScheduleDelay = MIN_SCHEDULE_PERIOD;
            _ResponseTimeout = RECEIVE_TIMEOUT;
            startupPollsCount = startPolls;

            // Begin the scan operation at the correct node.
            _ScanLocation.Push((vendorID == null)
                ? new VIDNode(null)
                : new Node(null, vendorID));

            _Log.LogControllerMessage(System.DateTime.Now
                , "Scan Started"
                , "AISG2.0 Scan started. Searching Vendor Code: " + (vendorID == null
                    ? "All"
                    : Encoding.ASCII.GetString(vendorID)));
        }

        public event AISG20NodeDiscoveredDelegate? NodeDiscovered;
        public event AISG20ScanCompleteDelegate? ScanComplete;

        /// <summary>
        /// Each path that sends a frame returns at once, so each poll sends at most one frame and
        /// the callbacks can record its outcome before the next decision.
        /// </summary>
        protected override bool OnPreDefaultPoll()
        {
            if (_SendResetBeforeScan)
            {
                _SendResetBeforeScan = false;
                // The tick count is stored when the reset goes out; until 2000 ms have passed,
                // every poll returns without sending.
                m_resetTicks = Environment.TickCount;
                m_waitAfterReset = true;

                TransmitFrame(XidResetBuilder.Build(true));
                _Log.LogControllerMessage(System.DateTime.Now, "Broadcast Reset", "XID Broadcast Reset transmitted");

                return false;
            }

            if (m_waitAfterReset && (Environment.TickCount - m_resetTicks < m_delayAfterReset))
            {
                return false;
            }

            // Decrements on every poll after the reset and sends a one-byte identifier of 0 with
            // mask 0xFF while the count stays at or above zero; for example, a startPolls of 3
            // sends on three polls.
            if (--startupPollsCount >= 0)
            {
                var deviceScanFrame = DeviceScanBuilder.Build(new byte[] { 0 }, new byte[] { 0xFF });
                TransmitFrame(deviceScanFrame);

                return false;
            }

            bool foundEmptyBranch;
            Node? theNode;

            // Peek the stack
            if (_ScanLocation.Count > 0)
            {
                theNode = _ScanLocation.Peek();

                // Only a tree scan sent on the previous poll is judged here. newNode is the child
                // for the branch just tested (Zero if Zero was still empty, otherwise One) and has
                // the same type as its parent.
                if (transmittedDeviceScan)
                {
                    // Last frame transmitted was a DeviceScan
                    // Expect a received frame
                    Node newNode = (theNode is VIDNode) ? new VIDNode(theNode) : new Node(theNode);
                    foundEmptyBranch = !this.receivedFrameOrData;

                    if (!foundEmptyBranch)
                    {
                        // Vendor ID complete. Add vendor to list of scan results
                        if ((theNode is VIDNode) && theNode.Level == 14)
                        { _FoundVendors.Add(theNode.GenerateScanValue(theNode.Zero != null)); }

                        // Increment retry coutner and retransmit if the device was on a possible branch
                        if (theNode.Level >= MAX_OTHER_LENGTH - 2 && receivedInvalidFrame && nodeRetriesCount < 3)
                        {
                            nodeRetriesCount++;
                            _Log.LogControllerMessage(
                                DateTime.Now,
                                "Retransmit node id",
                                "Invalid frame received on last node in branch. Retransmitting message");

                            // Retransmit on last valid position.
                            if (theNode.One != null)
                                theNode.One = null;
                            else if (theNode.Zero != null)
                                theNode.Zero = null;

                        }
                        else if (theNode.Zero == null)
                        {
                            // A populated branch is descended at once: the child is pushed, and
                            // its own branches are scanned next.
                            theNode.Zero = newNode;
                            theNode = theNode.Zero;
                            _ScanLocation.Push(theNode);
                        }
                        else if (theNode.One == null)
                        {
                            theNode.One = newNode;
                            theNode = theNode.One;
                            _ScanLocation.Push(theNode);
                        }
                    }
                    else
                    {
                        // With no response, the child is attached as empty and not pushed, so the
                        // loop moves on to the other branch or pops this node.
                        if (theNode.Zero == null)
                        {
                            theNode.Zero = newNode;
                            theNode.Zero.IsEmpty = true;
                        }
                        else
                        {
                            theNode.One = newNode;
                            theNode.One.IsEmpty = true;
                        }
                    }
                }

                // Reset received data flag
                receivedFrameOrData = false;
                // Both flags are cleared here, and transmittedDeviceScan is set again only when
                // the loop sends a tree scan, so replies to startup scans or to the reset are not
                // taken as a branch result.
                transmittedDeviceScan = false;

                // Go through tree looking for nodes
                while (theNode != null)
                {
                    // A VIDNode branches while its level is below 15 and a Node while its level is
                    // below 135, so the deepest children sit at the 16th and the 136th bit.
                    if (theNode.Level < (theNode is VIDNode ? VENDOR_ID_LENGTH : MAX_OTHER_LENGTH) - 1)
                    {
                        if (theNode.Zero == null)
                        {
                            // Branch a frame with zero set
                            receivedInvalidFrame = false;
                            transmittedDeviceScan = true;
                            // The scan fixes the path bits plus the new bit as 0, and the mask
                            // covers the bits fixed so far.
                            byte[] scanValue = theNode.GenerateScanValue(false);
                            byte[] scanMask = theNode.GenerateScanMask();

                            UnnumberedFrame frame = DeviceScanBuilder.Build(scanValue, scanMask);
                            TransmitFrame(frame);
                            return false;
                        }
                        else if (theNode.One == null)
                        {
                            // Branch a frame with one set
                            receivedInvalidFrame = false;
                            transmittedDeviceScan = true;
                            byte[] scanValue = theNode.GenerateScanValue(true);
                            byte[] scanMask = theNode.GenerateScanMask();

                            UnnumberedFrame frame = DeviceScanBuilder.Build(scanValue, scanMask);
                            TransmitFrame(frame);
                            return false;
                        }
                        else
                        {
                            // Both branches are settled, so the retry count and the invalid flag
                            // start fresh for the next node.
                            nodeRetriesCount = 0;
                            receivedInvalidFrame = false;
                        }
                    }


                    // No more branches, pop item
                    _ScanLocation.Pop();

                    // After the pop, an empty stack means the current tree is finished. The next
                    // found vendor then starts a fresh Node tree at level -1; when none remain,
                    // theNode becomes null and the loop ends.
                    if (_ScanLocation.Count > 0)
                    {
                        // Step to next status item
                        theNode = _ScanLocation.Peek();
                    }
                    else
                    {
                        if (++_CurrentVendor < _FoundVendors.Count)
                        {
                            theNode = new Node(null, _FoundVendors[_CurrentVendor]);
                            _ScanLocation.Push(theNode);
                        }
                        else
                        {
                            theNode = null;
                        }
                    }

                }
            }

            // If we got this far, the scan is complete (should also give empty branch)
            if (ScanComplete != null)
                ScanComplete.Invoke(System.DateTime.Now);

            return false;
        }

        /// <summary>
        /// Any unnumbered frame marks the branch as populated, even one that is not XID or lacks
        /// parameters; only XID frames with a UniqueIdentifier, a DeviceType and an
        /// AISG20VendorCode are reported.
        /// </summary>
        protected override void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            receivedFrameOrData = true;

            if (response == UnnumberedFrame.UnnumberedCommand.XID)
            {
                ParameterSet parameterSet = ParameterSet.Parse(frameReceived, iField, _Log);
                AisgUser.UniqueIdentifier? uid = null;
                AisgUser.DeviceType? deviceType = null;
                AisgUser.AISG20VendorCode? vendorCode = null;

                foreach (var theParameter in parameterSet.TheAISGUserParameters)
                {
                    // Parameters are matched by exact runtime type, so subclasses are not picked
                    // up, and a later parameter of the same type replaces an earlier one.
                    if (theParameter.GetType() == typeof(AisgUser.UniqueIdentifier))
                    { uid = theParameter as AisgUser.UniqueIdentifier; }
                    else if (theParameter.GetType() == typeof(AisgUser.DeviceType))
                    { deviceType = theParameter as AisgUser.DeviceType; }
                    else if (theParameter.GetType() == typeof(AisgUser.AISG20VendorCode))
                    { vendorCode = theParameter as AisgUser.AISG20VendorCode; }
                }

                if (uid == null || deviceType == null || vendorCode == null)
                {
                    m_receivedDescriptor = "Frame missing one or more AISG parameters.";
                    // Log an error if the frame is not what we expect.
                    _Log.LogErrorMessage(frameReceived, "Invalid Device Scan Response", "The received XID frame does not contain one of the required AISG user parameters.", null);
                    return;
                }

                m_receivedDescriptor = "Device response: " + Encoding.ASCII.GetString(uid.Value);

                // Each identifier is reported once, however many scans it answers.
                if (!this._NodeIdentifiers.ContainsKey(uid.Value))
                {
                    _NodeIdentifiers.Add(uid.Value, uid.Value);

                    // Log a device response found message.
                    _Log.LogControllerMessage(
                        frameReceived,
                        "Node Discovered",
                        parameterSet.ToString());

                    if (NodeDiscovered != null)
                    { NodeDiscovered.Invoke(frameReceived, uid.Value, deviceType.Value, vendorCode.Value); }
                }
            }
            else
            {
                m_receivedDescriptor = "Frame not a UA.";
            }
        }

        /// <summary>
        /// For AISG2.0 scans, HDLCNode.EventTimerOnElapsed would cut the device response frame if the timeout is too short.
        /// It is preferable to wait for the node response without any timeout.
        /// </summary>
        public override bool WaitForTimeout
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A missing reply before the timeout makes the next poll mark the branch just scanned as
        /// empty.
        /// </summary>
        protected override void OnReceiveTimeout()
        {
            receivedFrameOrData = false;
        }

        /// <summary>
        /// An invalid frame still counts as a response, and it also enables the deep-branch rescans
        /// in OnPreDefaultPoll.
        /// </summary>
        protected override void OnInvalidFrame()
        {
            receivedFrameOrData = true;
            receivedInvalidFrame = true;
            m_receivedDescriptor = "Invalid Frame.";
        }

        public override AISGProtocolVersion ProtocolVersion
        {
            get { return AISGProtocolVersion.AISG20; }
        }

        protected override void OnResetRequiredBecauseOfHDLCError()
        {
        }

        /// <summary>
        /// Tree node for the vendor part. Its scan values and masks hold only the bits fixed so
        /// far, counted from the most significant bit of byte 0, without vendor bytes or padding;
        /// its VendorID is null, and these overrides do not read it.
        /// </summary>
        private class VIDNode : Node
        {
            public VIDNode(Node? parent)
                : base(parent, null!)
            { }

            /// <summary>
            /// Example: a level 9 node scanning its level 10 child with bitSet uses
            /// BytesRequired(10) = 2 bytes and sets bit 7 - 10 % 8 = 5 of byte 1 (0x20); FillBits
            /// then adds the path bits.
            /// </summary>
            public override byte[] GenerateScanValue(bool bitSet)
            {
                byte[] retVal = new byte[BytesRequired(Level + 1)];

                if (bitSet)
                    retVal[this.ByteIndex(Level + 1)] |= (byte)(1 << this.BitNumber(Level + 1));
                this.FillBits(retVal);

                return retVal;
            }

            /// <summary>
            /// For the same level 9 node the mask is 0xFF for byte 0 and bits 7 to 5 for byte 1,
            /// giving { 0xFF, 0xE0 } for 11 fixed bits.
            /// </summary>
            public override byte[] GenerateScanMask()
            {
                byte[] retVal = new byte[BytesRequired(Level + 1)];

                for (int i = 0; i < this.ByteIndex(Level + 1); i++)
                { retVal[i] = 0xFF; }

                for (int i = 7; i >= this.BitNumber(Level + 1); i--)
                { retVal[retVal.Length - 1] |= (byte)(1 << i); }

                return retVal;
            }

            /// <summary>
            /// Walks up to the root and sets the bit of each node that is its parent's One child;
            /// the root, at level -1, sets nothing.
            /// </summary>
            public override void FillBits(byte[] scanValue)
            {
                if (_Parent != null)
                {
                    if (this == _Parent.One)
                        scanValue[this.ByteIndex(Level)] |= (byte)(1 << this.BitNumber(Level));
                    _Parent.FillBits(scanValue);
                }
            }

            public override int ByteIndex(int level)
            {
                return level / 8;
            }

            public override int BitNumber(int level)
            {
                return 7 - level % 8;
            }
        }

        /// <summary>
        /// One bit position of the identifier search: Level 0 is the first bit after the vendor
        /// bytes, and the root is at -1. Zero and One hold the tested children, and IsEmpty marks a
        /// branch that got no response.
        /// </summary>
        private class Node
        {
            protected Node? _Parent;
            protected int _Level = default!;

            public Node? Parent
            {
                get { return this._Parent; }
            }

            public int Level
            {
                get { return this._Level; }
            }

            public byte[] VendorID = new byte[2];

            public Node? One;
            public Node? Zero;

            public bool IsEmpty;

            /// <summary>
            /// Takes the parent's VendorID reference, so every node of a tree shares the same
            /// vendor bytes; parent must not be null here.
            /// </summary>
            public Node(Node? parent)
                : this(parent, parent!.VendorID)
            { }

            public Node(Node? parent, byte[] vendorID)
            {
                _Parent = parent;
                VendorID = vendorID;

                if (_Parent != null)
                    _Level = _Parent.Level + 1;
                else
                    _Level = -1;
            }

            /// <summary>
            /// Writes the vendor bytes, then the path bits with the new bit set or clear, then zero
            /// padding up to 19 bytes; in RightToLeft the result ends after the scan bytes, which
            /// are filled from the end. Example (left-to-right, 2-byte vendor): a level 2 node
            /// testing bit level 3 as 1 puts 0x10 plus its path bits into byte 2, and bytes 3 to 18
            /// stay zero.
            /// </summary>
            public virtual byte[] GenerateScanValue(bool bitSet)
            {
                int vidIndex = this.BytesRequired(Level + 1) + VendorID.Length;
                byte[] retVal = new byte[(ScanMode == ScanMode.RightToLeft) ? vidIndex : MAX_ID_BYTE_LENGTH];
                byte[] scanValue = new byte[BytesRequired(Level + 1)];

                // Fill in the scan value
                if (bitSet)
                {
                    if (ScanMode == ScanMode.RightToLeft)
                        scanValue[scanValue.Length - 1 - this.ByteIndex(Level + 1)] |= (byte)(1 << this.BitNumber(Level + 1));
                    else 
                        scanValue[this.ByteIndex(Level + 1)] |= (byte)(1 << this.BitNumber(Level + 1));
                }
                this.FillBits(scanValue);

                // Copy the scan value into the return bytes.
                int index = 0;
                for (; index < VendorID.Length; index++)
                { retVal[index] = VendorID[index]; }

                for (; index - VendorID.Length < scanValue.Length; index++)
                { retVal[index] = scanValue[index - VendorID.Length]; }

                // Finish with all zeros.
                for (; index < retVal.Length; index++)
                { retVal[index] = 0x00; }

                return retVal;
            }

            /// <summary>
            /// In RightToLeft the byte index counts back from the end of scanValue and the bit
            /// number from the least significant end.
            /// </summary>
            public virtual void FillBits(byte[] scanValue)
            {
                if (_Parent != null)
                {
                    if (this == _Parent.One)
                    {
                        if (ScanMode == ScanMode.RightToLeft)
                            scanValue[scanValue.Length - 1 - this.ByteIndex(Level)] |= (byte)(1 << this.BitNumber(Level));
                        else
                            scanValue[this.ByteIndex(Level)] |= (byte)(1 << this.BitNumber(Level));
                    }
                    _Parent.FillBits(scanValue);
                }
            }

            /// <summary>
            /// Left-to-right example with a 2-byte vendor and a level 2 node: vidIndex is 3, so
            /// bytes 0 and 1 are 0xFF, byte 2 gets bits 7 to 4 (0xF0), and bytes 3 to 18 are 0x00.
            /// In RightToLeft the partial byte is the first one after the vendor bytes, with bits 0
            /// up to the new bit's number set, and the remaining scan bytes are 0xFF.
            /// </summary>
            public virtual byte[] GenerateScanMask()
            {
                int vidIndex = this.BytesRequired(Level + 1) + VendorID.Length;
                byte[] retVal = new byte[(ScanMode == ScanMode.RightToLeft) ? vidIndex : MAX_ID_BYTE_LENGTH];

                for (int i = 0; i < retVal.Length; i++)
                {
                    if (i < VendorID.Length)
                    {
                        retVal[i] = 0xFF;
                    }
                    else if (i >= vidIndex)
                    {
                        retVal[i] = 0x00;
                    }
                    else if (ScanMode == ScanMode.RightToLeft
                        && i == VendorID.Length
                        )
                    {
                        for (int j = 0; j <= this.BitNumber(Level + 1); j++)
                            retVal[i] |= (byte)(1 << j);
                    }
                    else if (ScanMode != ScanMode.RightToLeft && i == vidIndex - 1)
                    {
                        // Last byte of the scan value
                        for (int j = 7; j >= this.BitNumber(Level + 1); j--)
                            retVal[i] |= (byte)(1 << j);
                    }
                    else
                    {
                        retVal[i] = 0xFF;
                    }
                }

                return retVal;
            }

            public virtual int ByteIndex(int level)
            {
                return level / 8;
            }

            public virtual int BitNumber(int level)
            {
                return ScanMode == ScanMode.RightToLeft
                    ? level % 8
                    : 7 - level % 8;
            }

            /// <summary>
            /// Bytes needed to hold bit levels 0 through level: level 7 needs 1 byte and level 8
            /// needs 2.
            /// </summary>
            public virtual int BytesRequired(int level)
            {
                return (int)Math.Ceiling((double)(level + 1) / 8);
            }
        }

        /// <summary>
        /// Comparer for a byte[].
        /// </summary>
        private class ByteArrayComparer : IComparer<byte[]>
        {
            /// <summary>
            /// Orders shorter arrays first, then by the first differing unsigned byte; arrays with
            /// equal content compare as 0 even when they are different instances.
            /// </summary>
            public int Compare(byte[] x, byte[] y)
            {
                if (x.Length != y.Length) 
                    return x.Length - y.Length;

                for (int i = 0; i < x.Length; i++)
                {
                    int retVal = x[i].CompareTo(y[i]);
                    if (retVal != 0) return retVal;
                }

                return 0;
            }
        }
    }
}
