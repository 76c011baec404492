/*
 * Discovers AISG 1.1 nodes by a binary search over unique-identifier bits, sending one device scan
 * per HDLCNode poll. After the requested startup scans, each poll checks whether the previous scan
 * drew any reply, records that as the Zero or One child of the current tree node, and scans the
 * first unexplored branch, with value and mask built from the bit path from the root.
 * _ScanLocation holds that path: answered branches are pushed and searched deeper, finished nodes
 * are popped, and ScanComplete fires once it is empty. UA replies are parsed as they arrive, and
 * each new unique identifier is reported once through NodeDiscovered.
 */
using System;
using System.Collections.Generic;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Hdlc;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Aisg11.FrameBuilders;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using Gardezo.AisgLibrary.Internal.Hdlc;
using AisgUser = Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg11.Scanner
{
    class AISG11Scanner : HDLCNode
    {
        /// <summary>
        /// Only nodes below this level send scans, so the deepest scan comes from level 150 and
        /// tests bit 151, with a 19-byte value and mask.
        /// </summary>
        const int MAX_TREE_DEPTH = 151;
        const int RECEIVE_TIMEOUT = 200;
        const int MIN_SCHEDULE_PERIOD = 200;

        private AISGLog _Log;
        private bool receivedFrameOrData;
        private bool transmittedDeviceScan;
        private int startupPollsCount;

        /// <summary>
        /// The root has level -1, so its children decide bit 0 of the identifier.
        /// </summary>
        private Node _RootNode = new Node(null);

        private Stack<Node> _ScanLocation = new Stack<Node>();

        /// <summary>
        /// Used as a set of identifiers already reported; key and value are the same array,
        /// compared by content through ByteArrayComparer.
        /// </summary>
        private SortedList<byte[], byte[]> _NodeIdentifiers = new SortedList<byte[], byte[]>(new ByteArrayComparer()); //key will be the Node's unique id.

        public event AISG11NodeDiscoveredDelegate NodeDiscovered;
        public event AISG11ScanCompleteDelegate ScanComplete;


        public AISG11Scanner(int startPolls, AISGLog theLog)
            : base(theLog)
        {
            _Log = theLog;
            _Address = HDLCConstants.BROADCAST_ADDRESS;
            _MinimumScheduleDelay = MIN_SCHEDULE_PERIOD;
            _ResponseTimeout = RECEIVE_TIMEOUT;
            startupPollsCount = startPolls;
            _ScanLocation.Push(_RootNode);
        }

        protected override bool OnPreDefaultPoll()
        {
            //First send the startup polls.
            if (--startupPollsCount >= 0)
            {
                // Because of the prefix decrement exactly startPolls scans are sent: with 2, polls
                // one and two send (2 to 1, 1 to 0) and poll three, reaching -1, starts the tree
                // walk.
                TransmitFrame(DeviceScanBuilder.Build(new byte[] {0}, new byte[] { 255 }));
                return false;
            }

            if (_ScanLocation.Count > 0)
            {
                Node node = _ScanLocation.Peek();
                
                // The last scan probed node.Zero if it was still null, otherwise node.One, so the
                // same test picks which child to record.
                if (transmittedDeviceScan)
                {
                    // Any unnumbered or invalid frame since the last scan counts as a collision:
                    // at least one node matched the prefix, so that child is pushed and searched
                    // next.
                    if (receivedFrameOrData)
                    {
                        //Collision, create a new child node.
                        if (node.Zero == null)
                        {
                            node.Zero = new Node(node);
                            node = node.Zero;
                            _ScanLocation.Push(node);
                        }
                        else
                        {
                            node.One = new Node(node);
                            node = node.One;
                            _ScanLocation.Push(node);
                        }
                    }
                    else
                    {
                        //No Collision
                        if (node.Zero == null)
                        {
                            // No reply: the child is recorded as empty and never pushed, so the
                            // loop below moves on to the sibling or back up.
                            node.Zero = new Node(node);
                            node.Zero.IsEmpty = true;
                        }
                        else
                        {
                            node.One = new Node(node);
                            node.One.IsEmpty = true;
                        }
                    }
                }

                //Reset for next pass.
                receivedFrameOrData = false;
                transmittedDeviceScan = false;

                // The first node on the path with a missing child, below the depth limit, gets a
                // scan; nodes with both children set, or too deep, are popped.
                while (node != null)
                {
                    if (node.Zero == null)
                    {
                        if (node.Level < MAX_TREE_DEPTH)
                        {
                            transmittedDeviceScan = true;
                            // At the root this gives value {0x00} under mask {0x80}, testing
                            // whether bit 7 of the first identifier byte is 0.
                            byte[] value = node.GenerateScanValue(false);
                            byte[] mask = node.GenerateScanMask();
                            TransmitFrame(DeviceScanBuilder.Build(value, mask));
                            return false;
                        }
                    }
                    else if (node.One == null)
                    {
                        if (node.Level < MAX_TREE_DEPTH)
                        {
                            transmittedDeviceScan = true;
                            // The One branch sets the tested bit, so at the root the value is
                            // {0x80} under mask {0x80}.
                            byte[] value = node.GenerateScanValue(true);
                            byte[] mask = node.GenerateScanMask();
                            TransmitFrame(DeviceScanBuilder.Build(value, mask));
                            return false;
                        }
                    }

                    //If we get here this node is finished so move back up the tree.
                    _ScanLocation.Pop();
                    if (_ScanLocation.Count > 0)
                    {
                        node = _ScanLocation.Peek();
                    }
                    else
                    {
                        node = null;
                    }
                }//while node != null
            }//if _ScanLocation.Count > 0


            //We are completely done.
            if (ScanComplete != null) //Throw event if it's been subscribed to
            {
                // Reached on each poll once the stack is empty, so ScanComplete is raised on every
                // later poll too.
                ScanComplete(DateTime.Now);
            }
            return false;
        }

        protected override void OnUnnumberedFrame(DateTime frameReceived, UnnumberedFrame.UnnumberedCommand response, byte[] iField)
        {
            receivedFrameOrData = true;

            if (response == UnnumberedFrame.UnnumberedCommand.UA)
            {
                //We got a device response

                ParameterSet parameters = ParameterSet.Parse(frameReceived, iField, _Log);
                AisgUser.UniqueIdentifier uniqueIdentifier = null;
                AisgUser.NodeAddress nodeAddress = null;
                AisgUser.DeviceType deviceType = null;
                AisgUser.AISG11ProtocolVersion protocolVersion = null;

                foreach (ParameterBase p in parameters.TheAISGUserParameters)
                {
                    if (p.GetType() == typeof(AisgUser.UniqueIdentifier))
                    {
                        uniqueIdentifier = p as AisgUser.UniqueIdentifier;
                    }
                    else if (p.GetType() == typeof(AisgUser.NodeAddress))
                    {
                        nodeAddress = p as AisgUser.NodeAddress;
                    }
                    else if (p.GetType() == typeof(AisgUser.DeviceType))
                    {
                        deviceType = p as AisgUser.DeviceType;
                    }
                    else if (p.GetType() == typeof(AisgUser.AISG11ProtocolVersion))
                    {
                        protocolVersion = p as AisgUser.AISG11ProtocolVersion;
                    }
                }

                // All four parameters are needed; a reply missing any is logged and not reported,
                // though it still counted as a collision.
                if (uniqueIdentifier == null || nodeAddress == null || deviceType == null || protocolVersion == null)
                {
                    _Log.LogErrorMessage(frameReceived, "Invalid Device Scan Response", "The received UA frame does not contain one of the required AISG user parameters.", null);
                }
                else
                {
                    // The same identifier can arrive in several UA frames; only the first is
                    // logged and reported.
                    if (!_NodeIdentifiers.ContainsKey(uniqueIdentifier.Value))
                    {
                        _NodeIdentifiers.Add(uniqueIdentifier.Value, uniqueIdentifier.Value);
                        _Log.LogControllerMessage(frameReceived, "Node Discovered", parameters.ToString());
                        if (NodeDiscovered != null)
                        {
                            //Throw Event
                            NodeDiscovered(frameReceived, uniqueIdentifier.Value, nodeAddress.Value, deviceType.Value);

                        }
                    }
                }

            }

        }

        public override bool WaitForTimeout
        {
            get { return true; }
        }

        protected override void OnReceiveTimeout()
        {
            // A timeout marks the last scan as unanswered, clearing any reply noted before it.
            receivedFrameOrData = false;
        }

        protected override void OnInvalidFrame()
        {
            // A frame that fails HDLC checks still counts as a reply, so its branch is explored as
            // a collision.
            receivedFrameOrData = true;
        }

        public override AISGProtocolVersion ProtocolVersion
        {
            get { return AISGProtocolVersion.AISG11; }
        }

        protected override void OnResetRequiredBecauseOfHDLCError()
        {
        }

        /// <summary>
        /// Orders arrays by length first and then byte by byte: {1,2} sorts before {0,0,0}, and
        /// {1,2} before {1,3}.
        /// </summary>
        private class ByteArrayComparer : IComparer<byte[]>
        {
            public int Compare(byte[] x, byte[] y)
            {
                if (x.Length != y.Length)
                {
                    return x.Length - y.Length;
                }
                for (int i = 0; i < x.Length; i++)
                {
                    int c = x[i].CompareTo(y[i]);
                    if (c != 0)
                    {
                        return c;
                    }
                }
                return 0;
            }

        }

        /// <summary>
        /// One decision in the bit search: Level is the bit index this node fixes, and Zero and One
        /// are its children for the next bit.
        /// </summary>
        private class Node
        {
            private Node _Parent;

            private int _Level;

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

            public Node(Node parent)
            {
                _Parent = parent;
                if (_Parent != null)
                {
                    _Level = _Parent.Level + 1;
                }
                else
                {
                    _Level = -1;
                }
            }

            /// <summary>
            /// Covers bits 0 to Level+1, sets bit Level+1 when bitSet is true, and lets FillBits
            /// set the path above. Example: root.One (level 0) asking for bit 1 set gives 0x40 plus
            /// 0x80 from FillBits, so {0xC0}.
            /// </summary>
            public byte[] GenerateScanValue(bool bitSet)
            {
                byte[] theScanValue = new byte[BytesRequired(Level + 1)];

                if (bitSet)
                {
                    theScanValue[ByteIndex(Level + 1)] |= (byte)(1 << BitNumber(Level + 1));
                }

                FillBits(theScanValue);

                return theScanValue;
            }

            /// <summary>
            /// Walks up to the root, setting the bit of each node that is its parent's One child;
            /// Zero children leave their bit clear.
            /// </summary>
            private void FillBits(byte[] scanValue)
            {
                if (_Parent != null)
                {
                    if (this == _Parent.One)
                    {
                        scanValue[ByteIndex(this.Level)] |= (byte)(1 << BitNumber(this.Level));
                    }

                    _Parent.FillBits(scanValue);
                }
            }

            /// <summary>
            /// Whole bytes before the last become 0xFF and the last byte gets its top bits down to
            /// the tested one: a level-8 node gives {0xFF, 0xC0}, ten bits.
            /// </summary>
            public byte[] GenerateScanMask()
            {
                byte[] theScanMask = new byte[BytesRequired(Level + 1)];

                for (int bytesIndex = 0; bytesIndex < ByteIndex(Level + 1); bytesIndex++)
                {
                    theScanMask[bytesIndex] = 0xFF;
                }
                for (int bitIndex = 7; bitIndex >= BitNumber(Level + 1); bitIndex--)
                {
                    theScanMask[theScanMask.Length - 1] |= (byte)(1 << bitIndex);
                }

                return theScanMask;
            }

            /// <summary>
            /// Bits run from the most significant end: level 0 is bit 7 of byte 0, level 9 is bit 6
            /// of byte 1.
            /// </summary>
            public static int ByteIndex(int level)
            {
                return level / 8;
            }

            public static int BitNumber(int level)
            {
                return 7 - (level % 8);
            }

            public static int BytesRequired(int level)
            {
                return (int)Math.Ceiling((float)(level + 1) / 8.0);
            }
        }
    }
}
