/*
 * Discovers AISG 1.1 devices by a binary-tree search over unique-identifier bits, sending one
 * device-scan XID frame per scheduler poll. Each call to OnPreDefaultPoll first settles the
 * previous probe: if any frame, valid UA or invalid, came back, the probed child is created and
 * descended into; if nothing came back, the child is recorded as empty. It then takes the node on
 * top of the stack, probes its first missing child with a scan value and mask that fix every bit
 * along that path, and pops back up once both children exist. UA replies that carry all four
 * required user parameters are reported once per unique identifier through NodeDiscovered.
 * ScanComplete is raised on every poll after the stack has emptied.
 */
using System;
using System.Collections.Generic;
using Mirotix.AISG.Library;
using Mirotix.AISG.Library.AISG11.FrameBuilders;
using Mirotix.AISG.Library.HDLC;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters;

namespace Mirotix.AISG.Library.AISG11.Scanner
{
    internal class AISG11Scanner : HDLCNode
    {
        #region Constants

        /// <summary>
        /// Nodes at this level or deeper are not probed further, so the deepest probe fixes bits 0
        /// to 151, which is 152 bits in a 19-byte mask.
        /// </summary>
        private const int MAX_TREE_DEPTH = 151;

        /// <summary>
        /// Used as the scheduler's response timeout. Because WaitForTimeout is true, this window is
        /// what decides whether a probe counted as answered.
        /// </summary>
        private const int RECEIVE_TIMEOUT = 200;    // ms
        private const int MIN_SCHEDULE_PERIOD = 200;   // ms

        #endregion

        #region Events

        public event AISG11NodeDiscoveredDelegate NodeDiscovered;

        public event AISG11ScanCompleteDelegate ScanComplete;

        #endregion

        #region Private Variables

        private AISGLog _Log;

        /// <summary>
        /// The root sits at level -1 and stands for an empty prefix, so its children are level 0,
        /// the most significant bit of byte 0.
        /// </summary>
        private Node _RootNode = new Node(null);

        /// <summary>
        /// Holds the path from the root to the node being explored. Its top is the parent of the
        /// next child to probe, and an empty stack means the search is finished.
        /// </summary>
        private Stack<Node> _ScanLocation = new Stack<Node>();

        /// <summary>
        /// Keyed and valued by the unique identifier, so a device answering several probes along
        /// its path raises NodeDiscovered only once.
        /// </summary>
        private SortedList<byte[], byte[]> _NodeIdentifiers = new SortedList<byte[], byte[]>(new ByteArrayComparer());

        /// <summary>
        /// These two flags link one poll to the next. transmittedDeviceScan records that the
        /// previous poll sent a tree probe, and receivedFrameOrData records whether anything
        /// answered it.
        /// </summary>
        private bool receivedFrameOrData = false;
        private bool transmittedDeviceScan = false;

        /// <summary>
        /// The number of initial polls that send the fixed one-byte scan before the tree search
        /// starts. It is decremented on every poll, including later ones.
        /// </summary>
        private int startupPollsCount;

        #endregion

        #region Constructor

        public AISG11Scanner(int startPolls, AISGLog theLog) : base(theLog)
        {
            _Log = theLog;

            // Sets the address this node reports to the scheduler.
            _Address = 255;

            _MinimumScheduleDelay = MIN_SCHEDULE_PERIOD;

            _ResponseTimeout = RECEIVE_TIMEOUT;

            startupPollsCount = startPolls;
            // The root must be on the stack before the first poll, or the search would end at once
            // and raise ScanComplete.
            this._ScanLocation.Push(_RootNode);
        }

        #endregion

        #region HDLCNode Overrides

        protected override bool OnPreDefaultPoll()
        {
            // With startPolls = 3, the counter goes 2, 1, 0, so polls 1 to 3 send the scan (value
            // 0x00, mask 0xFF), and poll 4 reaches -1 and starts the tree search.
            if (--startupPollsCount >= 0)
            {
                TransmitFrame(DeviceScanBuilder.Build(new byte[1], new byte[] { 255 }));
                return false;   // false means we're not closing
            }

            if(this._ScanLocation.Count > 0) {

                Node currentLocation = this._ScanLocation.Peek();

                // This is the start of the algorithm, with neither receivedResponse nor transmittedScanCommand set, it's not included.
                if(this.transmittedDeviceScan == true) {

                    // A reply means at least one device matches the probed prefix. Zero is always
                    // probed before One, so a null Zero means the Zero branch was the one just
                    // probed.
                    if(this.receivedFrameOrData == true) {

                        // We received something, so we need to branch the tree by going left...
                        if(currentLocation.Zero == null) {

                            currentLocation.Zero = new Node(currentLocation);

                            currentLocation = currentLocation.Zero;

                            this._ScanLocation.Push(currentLocation);
                        }
                        else {

                            currentLocation.One = new Node(currentLocation);

                            currentLocation = currentLocation.One;

                            this._ScanLocation.Push(currentLocation);
                        }
                    }
                    else {
                        // We didn't receive anything, so we have a leaf; the address (at least at the current level) is zilch.
                        if(currentLocation.Zero == null) {

                            // An empty child is created but not pushed, so that branch is never
                            // searched again.
                            currentLocation.Zero = new Node(currentLocation);

                            currentLocation.Zero.IsEmpty = true;
                        }
                        else {

                            currentLocation.One = new Node(currentLocation);

                            currentLocation.One.IsEmpty = true;
                        }
                    }
                }

                // There's always a node, because we add one if both zero and one don't exist.
                this.receivedFrameOrData = false;
                // Cleared before the next probe goes out, so a reply can only be credited to the
                // probe sent on this poll.
                this.transmittedDeviceScan = false;

                // Loops only while backtracking. It returns as soon as a probe is sent, and it
                // exits when a pop leaves the stack empty.
                while(currentLocation != null) {

                    if(currentLocation.Zero == null) {

                        // At the depth limit a missing Zero child is not probed, and control falls
                        // through to the pop without checking One.
                        if(currentLocation.Level < MAX_TREE_DEPTH) {

                            this.transmittedDeviceScan = true;

                            // The value and the mask have the same length, which DeviceScanBuilder
                            // requires.
                            byte[] scanValue = currentLocation.GenerateScanValue(false);
                            byte[] scanMask = currentLocation.GenerateScanMask();

                            TransmitFrame(DeviceScanBuilder.Build(scanValue, scanMask));

                            return false;   // false means we're not closing
                        }
                    }
                    else if(currentLocation.One == null) {
                        if(currentLocation.Level < MAX_TREE_DEPTH) {

                            this.transmittedDeviceScan = true;

                            byte[] scanValue = currentLocation.GenerateScanValue(true);
                            byte[] scanMask = currentLocation.GenerateScanMask();

                            TransmitFrame(DeviceScanBuilder.Build(scanValue, scanMask));

                            return false;   // false means we're not closing
                        }
                    }

                    // Both children exist, or the depth limit was reached, so this subtree is done
                    // and control returns to the parent.
                    this._ScanLocation.Pop();

                    // Could be nothing, in which case, we close...
                    if(this._ScanLocation.Count > 0) {
                        currentLocation = this._ScanLocation.Peek();
                    }
                    else {
                        currentLocation = null;
                    }
                }
            }

            // Nothing stops further polls, so each one after completion raises this event again.
            if(this.ScanComplete != null) {
                this.ScanComplete(DateTime.Now);
            }

            return false;   // false means we're not closing
        }

        protected override void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            // Any unnumbered frame, not just a UA, counts as a reply that causes the next poll to
            // descend.
            this.receivedFrameOrData = true;

            if(response == UnnumberedFrame.UnnumberedCommand.UA) {
                // AISG 1.1 6.3.3 'Device scan' - Response.
                // This should contain the three user parameters that we're expecting.

                ParameterSet parameters = ParameterSet.Parse(frameReceived, iField, this._Log);

                AISGUser.UniqueIdentifier device = null;
                AISGUser.NodeAddress nodeAddress = null;
                AISGUser.DeviceType deviceType = null;
                AISGUser.AISG11ProtocolVersion protocolVersion = null;

                // Uses exact type matches, so a subclass of one of these parameter types would not
                // be recognised.
                foreach(ParameterBase parameter in parameters.TheAISGUserParameters) {
                    if(parameter.GetType() == typeof(AISGUser.UniqueIdentifier)) {
                        device = parameter as AISGUser.UniqueIdentifier;
                    }
                    else if(parameter.GetType() == typeof(AISGUser.NodeAddress)) {
                        nodeAddress = parameter as AISGUser.NodeAddress;
                    }
                    else if(parameter.GetType() == typeof(AISGUser.DeviceType)) {
                        deviceType = parameter as AISGUser.DeviceType;
                    }
                    else if(parameter.GetType() == typeof(AISGUser.AISG11ProtocolVersion)) {
                        protocolVersion = parameter as AISGUser.AISG11ProtocolVersion;
                    }
                }

                // All four parameters are required, even though the protocol version is not passed
                // on to NodeDiscovered.
                if(device == null || nodeAddress == null || deviceType == null || protocolVersion == null) {
                    this._Log.LogErrorMessage(frameReceived, "Invalid Device Scan Response", "The received UA frame does not contain one of the required AISG user parameters.", null);

                    return;
                }

                if(!this._NodeIdentifiers.ContainsKey(device.Value)) {
                    this._NodeIdentifiers.Add(device.Value, device.Value);

                    this._Log.LogControllerMessage(frameReceived, "Node Discovered", parameters.ToString());

                    if(this.NodeDiscovered != null) {
                        this.NodeDiscovered(frameReceived, device.Value, nodeAddress.Value, deviceType.Value);
                    }
                }
            }
        }

        public override bool WaitForTimeout
        {
            get
            {
                return true;    // We use the timeout to select a branch in the hierarchy
            }
        }

        /// <summary>
        /// Clears the flag, so the next poll treats the probe as unanswered and marks that child
        /// empty.
        /// </summary>
        protected override void OnReceiveTimeout()
        {
            // No change made to tree.
            this.receivedFrameOrData = false;
        }

        protected override void OnInvalidFrame()
        {
            // A garbled frame still shows that some device answered, so the branch is descended
            // just as it would be for a valid reply.
            this.receivedFrameOrData = true;
        }

        public override AISGProtocolVersion ProtocolVersion
        {
            get
            {
                return AISGProtocolVersion.AISG11;
            }
        }

        protected override void OnResetRequiredBecauseOfHDLCError()
        {
            // Ignore
        }

        #endregion

        #region Node Class

        private class Node
        {
            private readonly Node _Parent;

            public Node(Node parent)
            {
                this._Parent = parent;

                if(this._Parent != null) {
                    this._Level = this._Parent.Level + 1;
                }
                else {
                    // With the root at -1, a node's level is the index of the identifier bit it
                    // fixes.
                    this._Level = -1; // so that the levels start from 0.
                }
            }

            public Node Parent
            {
                get
                {
                    return this._Parent;
                }
            }

            public Node One;

            public Node Zero;

            private readonly int _Level;
            public int Level
            {
                get
                {
                    return this._Level;
                }
            }

            /// <summary>
            /// The node at the current level fixes its child's bit. For a path root, Zero (level
            /// 0), One (level 1), GenerateScanValue(true) sets bit 5 (0x20), and FillBits adds bit
            /// 6 (0x40) for the level-1 One node, giving 0x60.
            /// </summary>
            public byte[] GenerateScanValue(bool bitSet)
            {
                byte[] scanValue = new byte[BytesRequired(this.Level + 1)];

                if(bitSet == true) {
                    scanValue[ByteIndex(this.Level + 1)] |= (byte)(1 << BitNumber(this.Level + 1));
                }

                this.FillBits(scanValue);

                return scanValue;
            }

            /// <summary>
            /// Walks up to the root and sets a bit for each ancestor that is its parent's One
            /// child. Zero children leave their bit clear.
            /// </summary>
            private void FillBits(byte[] scanValue)
            {
                if(this._Parent != null) {
                    if(Object.ReferenceEquals(this, this._Parent.One) == true) {
                        scanValue[ByteIndex(Level)] |= (byte)(1 << BitNumber(Level));
                    }

                    this._Parent.FillBits(scanValue);
                }
            }

            /// <summary>
            /// Masks bits 0 to Level+1. For a level-1 node, the child's level is 2, giving one byte
            /// 0xE0. For a level-7 node, the child's level is 8, giving 0xFF, 0x80.
            /// </summary>
            public byte[] GenerateScanMask()
            {
                byte[] scanMask = new byte[BytesRequired(this.Level + 1)];

                for(int i = 0; i < ByteIndex(this.Level + 1); i++) {
                    scanMask[i] = 0xFF;
                }

                for(int i = 7; i >= BitNumber(this.Level + 1); i--) {
                    scanMask[scanMask.Length - 1] |= (byte)(1 << i);
                }

                return scanMask;
            }

            public bool IsEmpty;

            public static int ByteIndex(int level)
            {
                return level / 8; // Define what byte this level would go into.
            }

            public static int BitNumber(int level)
            {
                // Bits are numbered from the most significant bit: level 0 maps to bit 7 and level
                // 7 maps to bit 0.
                return (7 - (level % 8)); // Define what bit this level would go into.
            }

            public static int BytesRequired(int level)
            {
                // Level 7 needs 1 byte and level 8 needs 2, because a level counts from 0.
                return (int)Math.Ceiling(((level + 1) / 8f));
            }
        }

        #endregion

        #region Class ByteArrayComparer

        private class ByteArrayComparer : IComparer<byte[]>
        {
            /// <summary>
            /// Returns a negative value if the first byte[] is lower than the second, 0 if they are the same, and a positive value if the first is higher.
            /// </summary>
            public int Compare(byte[] x, byte[] y)
            {
                // Shorter arrays sort first whatever their contents. Arrays of equal length are
                // ordered byte by byte as unsigned values.
                if(x.Length != y.Length) {
                    return x.Length - y.Length;
                }

                for(int i = 0; i < x.Length; i++) {
                    int compare = x[i].CompareTo(y[i]);
                    if(compare != 0) {
                        return compare;
                    }
                }

                return 0;
            }
        }

        #endregion
    }
}
