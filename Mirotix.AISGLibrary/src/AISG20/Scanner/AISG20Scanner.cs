/*
 * Discovers AISG 2.0 devices by a bitwise search over their unique identifiers, as an HDLC node at
 * address 0xFF that sends at most one frame per default poll. Each scan fixes a prefix of
 * identifier bits through a mask; OnUnnumberedFrame, OnInvalidFrame and OnReceiveTimeout record
 * whether anything answered. The next poll turns that into tree growth: an answer pushes the child
 * onto a depth-first stack, silence marks it empty. Without a given vendor the first tree resolves
 * the vendor bits, and each vendor found seeds its own tree over the rest.
 */
using System;
using System.Collections.Generic;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;
namespace Mirotix.AISG.Library.AISG20.Scanner
{
    class AISG20Scanner : HDLC.HDLCNode
    {
        #region Events

        public event AISG20NodeDiscoveredDelegate NodeDiscovered;
        public event AISG20ScanCompleteDelegate ScanComplete;
        #endregion

        #region Constants

        /// <summary>
        /// 19 bytes give 152 identifier bits: 16 of vendor code and 136 for the remainder.
        /// </summary>
        private const int MAX_ID_BYTE_LENGTH = 19;
        private const int MAX_ID_LENGTH = MAX_ID_BYTE_LENGTH * 8;
        private const int VENDOR_ID_LENGTH = 16;
        private const int MAX_OTHER_LENGTH = MAX_ID_LENGTH - VENDOR_ID_LENGTH;

        #endregion
        #region enums

        /// <summary>
        /// Static, so every scanner shares it; Node reads it to choose byte order and bit numbering
        /// for scan values and masks.
        /// </summary>
        private static ScanMode scanMode;
        #endregion
        #region fields

        private const int RECEIVE_TIMEOUT = 200;
        private const int MIN_SCHEDULE_PERIOD = 200;

        private AISGLog _Log;
        /// <summary>
        /// Depth-first path through the search tree; the top is the node whose children are scanned
        /// next.
        /// </summary>
        private Stack<Node> _ScanLocation = new Stack<Node>();
        /// <summary>
        /// Vendor codes completed by the vendor tree; once that tree is done each one seeds a new
        /// tree, and _CurrentVendor indexes the one in progress.
        /// </summary>
        private List<byte[]> _FoundVendors = new List<byte[]>();
        private int _CurrentVendor = -1;
        /// <summary>
        /// Identifiers already reported, keyed by content, so a device answering several scans is
        /// announced once.
        /// </summary>
        private SortedList<byte[], byte[]> _NodeIdentifiers = new SortedList<byte[], byte[]>(new ByteArrayComparer());
        private bool _SendResetBeforeScan;
        private string m_receivedDescriptor = "";

        /// <summary>
        /// Whether anything answered the last frame sent.
        /// </summary>
        private bool receivedFrameOrData;
        /// <summary>
        /// Whether the last poll sent a tree scan whose outcome the next poll must record.
        /// </summary>
        private bool transmittedDeviceScan;
        private int startupPollsCount;
        private bool receivedInvalidFrame;
        /// <summary>
        /// Retransmissions made for the current deep node; cleared once both of its children are
        /// filled.
        /// </summary>
        private int nodeRetriesCount;

        #endregion

        public AISG20Scanner(int startPolls, AISGLog theLog, bool sendResetBeforeScanning = false, byte[] vendorID = null) : base(theLog)
        {
            _Log = theLog;
            _Address = 0xFF;
            _SendResetBeforeScan = sendResetBeforeScanning;
            _MinimumScheduleDelay = MIN_SCHEDULE_PERIOD;
            _ResponseTimeout = RECEIVE_TIMEOUT;
            startupPollsCount = startPolls;
            // Without a vendor ID the root is a VIDNode, so the vendor bits are searched first;
            // with one, the root is a plain Node carrying that vendor and only the other bits are
            // searched.
            _ScanLocation.Push(vendorID == null ? (Node)new VIDNode (null) : new Node(null, vendorID));
            _Log.LogControllerMessage(DateTime.Now, "Scan Started", "AISG2.0 Scan started. Searching Vendor Code: " + (vendorID == null ? "All" : System.Text.Encoding.ASCII.GetString(vendorID)));
        }

        /// <summary>
        /// Sends at most one frame per call, in this order of phases: one broadcast reset if
        /// requested, then startPolls startup scans, then recording of the last tree scan's outcome
        /// followed by the next tree scan.
        /// </summary>
        protected override bool OnPreDefaultPoll()
        {
            if (_SendResetBeforeScan)
            {
                _SendResetBeforeScan = false;
                TransmitFrame(FrameBuilders.XidResetBuilder.Build(true));
                _Log.LogControllerMessage(DateTime.Now, "Broadcast Reset", "XID Broadcast Reset transmitted");
                return false;
            }
            
            // Predecrement: with startPolls 3 the counter becomes 2, 1 and 0 on three polls, each
            // sending a scan with a one-byte zero identifier and an all-ones mask, then goes
            // negative.
            if (--startupPollsCount >= 0)
            {
                TransmitFrame(FrameBuilders.DeviceScanBuilder.Build(new byte[1], new byte[] {0xFF}));
                return false;
            }
            
            if (_ScanLocation.Count > 0)
            {
                var head = _ScanLocation.Peek();
                if (transmittedDeviceScan)
                {
                    // The last scan targeted head's Zero child if Zero was null, else its One
                    // child; newHead becomes that child, of the same kind as head.
                    var newHead = head is VIDNode ? new VIDNode(head) : new Node(head);
                    if (receivedFrameOrData)
                    {
                        //We've found another vendor scanning. It didn't collide. Record it!
                        if (head is VIDNode && head.Level == 14) 
                        {
                            _FoundVendors.Add(head.GenerateScanValue(head.Zero != null));
                        }

                        // At level 134 or deeper, an invalid frame allows up to three
                        // retransmissions: a filled child is cleared, One before Zero, so the loop
                        // below sends that child's scan again instead of descending.
                        if (head.Level >= MAX_OTHER_LENGTH - 2 && receivedInvalidFrame && nodeRetriesCount < 3)
                        {
                            nodeRetriesCount++;
                            _Log.LogControllerMessage(DateTime.Now, "Retransmit node id", "Invalid frame received on last node in branch. Retransmitting message");
                            if (head.One != null)
                            {
                                head.One = null;
                            } 
                            else if (head.Zero != null)
                            {
                                head.Zero = null;
                            }
                        }
                        else
                        if (head.Zero == null)
                        {
                            head.Zero = newHead;
                            head = head.Zero;
                            _ScanLocation.Push(head);
                        }
                        else if (head.One == null)
                        {
                            head.One = newHead;
                            head = head.One;
                            _ScanLocation.Push(head);
                        }
                    }
                    else
                    {
                        // Silence marks the child empty; it is not pushed, so that branch is never
                        // scanned deeper.
                        if (head.Zero == null)
                        {
                            head.Zero = newHead;
                            head.Zero.IsEmpty = true;
                        }
                        else
                        {
                            head.One = newHead;
                            head.One.IsEmpty = true;
                        }
                    }
                }
                receivedFrameOrData = false;
                transmittedDeviceScan = false;
                // Walks up the stack until some node still has an unscanned child. Vendor nodes
                // scan children only below level 15 and other nodes only below level 135, i.e.
                // until all 16 or 136 bits are fixed; full leaves and nodes with both children
                // filled are popped.
                while (head != null)
                {
                    if (head.Level < (head is VIDNode ? VENDOR_ID_LENGTH : MAX_OTHER_LENGTH) - 1)
                    {
                        if (head.Zero == null)
                        {
                            receivedInvalidFrame = false;
                            transmittedDeviceScan = true;
                            // The value fixes the next bit, Level + 1, to 0, and the mask covers
                            // every bit up to it.
                            var scanValue = head.GenerateScanValue(false);
                            var scanMask = head.GenerateScanMask();
                            TransmitFrame(FrameBuilders.DeviceScanBuilder.Build(scanValue, scanMask));
                            return false;
                        }
                        else if (head.One == null)
                        {
                            receivedInvalidFrame = false;
                            transmittedDeviceScan = true;
                            var scanValue = head.GenerateScanValue(true);
                            var scanMask = head.GenerateScanMask();
                            TransmitFrame(FrameBuilders.DeviceScanBuilder.Build(scanValue, scanMask));
                            return false;
                        } else
                        {
                            nodeRetriesCount = 0;
                            receivedInvalidFrame = false;
                        }
                    }
                    _ScanLocation.Pop();
                    if (_ScanLocation.Count > 0)
                    {
                        head = _ScanLocation.Peek();
                    }
                    else
                    {
                        // With the stack empty, the next found vendor becomes the root of a
                        // plain-Node tree over the other bits; when none remain, head becomes null
                        // and the scan is over.
                        if (++_CurrentVendor < _FoundVendors.Count)
                        {
                            head = new Node(null, _FoundVendors[_CurrentVendor]);
                            _ScanLocation.Push(head);
                        }
                        else
                        {
                            head = null;
                        }
                    }
                }
            }
            // Raised on every poll once nothing is left to scan.
            if (ScanComplete != null) ScanComplete(DateTime.Now);
            return false;
        }

        /// <summary>
        /// Any unnumbered frame counts as an answer. Only an XID holding a unique identifier, a
        /// device type and a vendor code yields a discovery; a new identifier is stored and
        /// reported through NodeDiscovered, while a known one only updates the descriptor.
        /// </summary>
        protected override void OnUnnumberedFrame(DateTime frameReceived, HDLC.Frames.UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            receivedFrameOrData = true;
            if (response == HDLC.Frames.UnnumberedFrame.UnnumberedCommand.XID)
            {
                var paramSet = HDLC.Parameters.ParameterSet.Parse(frameReceived, iField, _Log);
                UniqueIdentifier id = null;
                DeviceType type = null;
                AISG20VendorCode vendorCode = null;
                foreach (var p in paramSet.TheAISGUserParameters)
                {
                    // Exact type checks, so a later parameter of the same type replaces an earlier
                    // one.
                    if (p.GetType() == typeof(UniqueIdentifier))
                    {
                        id = p as UniqueIdentifier;
                    }
                    else if (p.GetType() == typeof(DeviceType))
                    {
                        type = p as DeviceType;
                    }
                    else if (p.GetType() == typeof(AISG20VendorCode))
                    {
                        vendorCode = p as AISG20VendorCode;
                    }
                }

                if (id == null || type == null || vendorCode == null)
                {
                    m_receivedDescriptor = "Frame missing one or more AISG parameters.";
                    _Log.LogErrorMessage(frameReceived, "Invalid Device Scan Response", "The received XID frame does not contain one of the required AISG user parameters.", null);
                }
                else
                {
                    m_receivedDescriptor = "Device response: " + System.Text.Encoding.ASCII.GetString(id.Value);
                    if (!_NodeIdentifiers.ContainsKey(id.Value))
                    {
                        _NodeIdentifiers.Add(id.Value, id.Value);
                        _Log.LogControllerMessage(frameReceived, "Node Discovered", paramSet.ToString());
                        if (NodeDiscovered != null)
                            NodeDiscovered(frameReceived, id.Value, type.Value, vendorCode.Value);
                    }
                }
            }
            else
			{
                m_receivedDescriptor = "Frame not a UA.";
            }
        }

        /// <summary>
        /// Node of the vendor tree: its scan values hold only the vendor bits, most significant bit
        /// first in each byte, whatever scanMode is.
        /// </summary>
        private class VIDNode : Node
        {
            public VIDNode(Node parent):
                base(parent, null)
            {
            }

            /// <summary>
            /// Example: at level 2 with bitSet true, the value is one byte with bit 4 set for the
            /// fourth vendor bit, plus the bit of each ancestor that is a One child.
            /// </summary>
            public override byte[] GenerateScanValue(bool bitSet)
            {
                byte[] value = new byte[BytesRequired(Level + 1)];
                if (bitSet) value[ByteIndex(Level + 1)] |= (byte)(1 << (BitNumber(Level + 1)));
                FillBits(value);
                return value;
            }

            /// <summary>
            /// Covers every vendor bit fixed so far: at level 2, bits 7 down to 4 of one byte,
            /// giving 0xF0; at level 8, 0xFF followed by 0xC0.
            /// </summary>
            public override byte[] GenerateScanMask()
            {
                byte[] mask = new byte[BytesRequired(Level + 1)];
                for (int i = 0; i < ByteIndex(Level + 1); i++)
                    mask[i] = 0XFF;
                for (int i = 7; i >= BitNumber(Level + 1); i--)
                {
                    mask[mask.Length - 1] |= (byte)(1 << i);
                }
                return mask;
            }

            /// <summary>
            /// Sets this node's own bit when it is its parent's One child, then recurses upward;
            /// the root has no parent and contributes nothing.
            /// </summary>
            public override void FillBits(byte[] scanValue)
            {
                if (null == _Parent) return;
                if (this == _Parent.One)
                    scanValue[ByteIndex(Level)] |= (byte)(1 << (BitNumber(Level)));
                _Parent.FillBits(scanValue);
            }

            public override int ByteIndex(int level)
            {
                return level / 8;
            }

            public override int BitNumber(int level)
            {
                return 7 - (level % 8);
            }
        }

        /// <summary>
        /// One search tree node. The root has level -1; a node at level L fixes identifier bit L,
        /// and its two children are the scans fixing bit L + 1. One and Zero stay null until that
        /// scan's outcome is recorded.
        /// </summary>
        private class Node
        {
            protected Node _Parent;
            protected int _Level;

            public Node One;
            public Node Zero;
            public bool IsEmpty;

            public Node Parent
            {
                get
                {
                    return _Parent;
                }
            }

            public int Level
            {
                get
                {
                    return _Level;
                }
            }

            /// <summary>
            /// Shares the parent's VendorID array; parent must not be null.
            /// </summary>
            public Node(Node parent) :
                this(parent, parent.VendorID)
            {
            }

            public byte[] VendorID = new byte[2];
            public Node(Node parent, byte[] vendorID)
            {
                _Parent = parent;
                VendorID = vendorID;
                if (null != _Parent)
                    _Level = _Parent.Level + 1;
                else
                    _Level = -1;
            }

            /// <summary>
            /// Lays out vendor bytes, then identifier bits up to Level + 1, then zero padding to 19
            /// bytes. In RightToLeft mode there is no padding and identifier bytes are indexed from
            /// the end. With a 2-byte vendor at level 9, bitSet true, otherwise: bit 10 puts 0x20
            /// in the second identifier byte.
            /// </summary>
            public virtual byte[] GenerateScanValue(bool bitSet)
            {
                int numBytes = BytesRequired(Level + 1) + VendorID.Length;
                var idLength = scanMode == ScanMode.RightToLeft ? numBytes : MAX_ID_BYTE_LENGTH;
                byte[] value = new byte[idLength];
                byte[] idValue = new byte[BytesRequired(Level + 1)];

                if (bitSet)
                {
                    //this is slightly anti-intuitive, since we ought to store least significant byte last for Right-to-Left storage
                    //We adjust the value by subtracting the byteIndex from length since we store this value first
                    //To get the same effect, we only have to invert the orientation of the BitNumber

                    if (scanMode == ScanMode.RightToLeft)
                        idValue[idValue.Length - 1 - ByteIndex(Level + 1)] |= (byte)(1 << (BitNumber(Level + 1)));
                    else
                        idValue[ByteIndex(Level + 1)] |= (byte)(1 << (BitNumber(Level + 1)));
                }
                FillBits(idValue);

                int i = 0;
                for (; i < VendorID.Length; i++) value[i] = VendorID[i];
                for (; i - VendorID.Length < idValue.Length; i++) value[i] = idValue[i - VendorID.Length];
                for (; i < value.Length; i++) value[i] = 0X00;
                return value;
            }

            public virtual void FillBits(byte[] scanValue)
            {
                if (null == _Parent) return;
                if (this == _Parent.One)
                    if (scanMode == ScanMode.RightToLeft)
                        scanValue[scanValue.Length - 1 - ByteIndex(Level)] |= (byte)(1 << (BitNumber(Level)));
                    else
                        scanValue[(ByteIndex(Level))] |= (byte)(1 << (BitNumber(Level)));
                _Parent.FillBits(scanValue);
            }

            /// <summary>
            /// Outside RightToLeft, with a 2-byte vendor at level 9: bytes 0 to 2 are 0xFF, byte 3
            /// is 0xE0 covering identifier bits 8 to 10, and bytes 4 to 18 are 0x00. In RightToLeft
            /// mode the partial byte is the first identifier byte, taking bits 0 through BitNumber.
            /// </summary>
            public virtual byte[] GenerateScanMask()
            {
                var numBytes = BytesRequired(Level + 1) + VendorID.Length;
                var maskLength = scanMode == ScanMode.RightToLeft ? numBytes : MAX_ID_BYTE_LENGTH;
                byte[] mask = new byte[maskLength];
                for (int i = 0; i < mask.Length; i++)
                {
                    if (i < VendorID.Length)
                        mask[i] = 0XFF;
                    else if (i >= numBytes)
                        mask[i] = 0X00;
                    else if (scanMode == ScanMode.RightToLeft && i == VendorID.Length)
                        for (int j = 0; j <= BitNumber(Level + 1); j++)
                            mask[i] |= (byte)(1 << j);
                    else if (!(scanMode == ScanMode.RightToLeft) && i == numBytes - 1)
                        for (int j = 7; j >= BitNumber(Level + 1); j--)
                            mask[i] |= (byte)(1 << j);
                    else
                        mask[i] = 0XFF;
                }
                return mask;
            }

            public virtual int ByteIndex(int level)
            {
                return level / 8;
            }

            public virtual int BitNumber(int level)
            {
                if (scanMode == ScanMode.RightToLeft)
                    return level % 8;
                return 7 - (level % 8);
            }

            /// <summary>
            /// Bytes needed to hold bits 0 through level: level 7 needs 1, level 8 needs 2.
            /// </summary>
            public virtual int BytesRequired(int level)
            {
                return (int)Math.Ceiling((level + 1) / 8.0F);
            }
        }

        /// <summary>
        /// No answer before the response timeout counts as silence for the last scan.
        /// </summary>
        protected override void OnReceiveTimeout()
        {
            receivedFrameOrData = false;
        }

        /// <summary>
        /// Counts as an answer, since something replied, and flags the frame as invalid for the
        /// retry rule in OnPreDefaultPoll.
        /// </summary>
        protected override void OnInvalidFrame()
        {
            receivedFrameOrData = true;
            receivedInvalidFrame = true;
            m_receivedDescriptor = "Invalid Frame.";
        }

        public override AISGProtocolVersion ProtocolVersion
        {
            get
            {
                return AISGProtocolVersion.AISG20;
            }
        }

        protected override void OnResetRequiredBecauseOfHDLCError()
        {
            //do nothing
        }

        public override bool WaitForTimeout
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Orders by length first, then byte by byte, so arrays with equal contents are the same
        /// key.
        /// </summary>
        private class ByteArrayComparer : IComparer<byte[]>
        {
            #region IComparer<byte[]> Members

            public int Compare(byte[] x, byte[] y)
            {
                if (x.Length != y.Length) return x.Length - y.Length;
                for (int i = 0; i < x.Length; i++)
                {
                    var cmp = x[i].CompareTo(y[i]);
                    if (cmp != 0) return cmp;
                }
                return 0;
            }
            #endregion
        }
    }
}
