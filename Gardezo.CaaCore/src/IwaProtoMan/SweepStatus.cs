/*
 * Reports sweep progress as four single bytes: state, error code, a paused flag and a queue
 * length. Read and Write visit them in the same order.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class SweepStatus
    {
        public SweepState State;
        public SweepError Error;
        public bool Paused;
        public byte QueueLength;

        internal SweepStatus Read(Core _Core)
        {
            State = (SweepState)_Core.ReadByte(); //4	1	0	0	_Core._SweepState_t
            // State and Error are cast from bytes without checking, so undefined codes are kept as
            // numbers.
            Error = (SweepError)_Core.ReadByte(); //5	1	1	1	_Core._SweepError_t
            Paused = _Core.ReadBool(); //6	1	2	2	boolean
            // QueueLength is one byte, so it can carry at most 255.
            QueueLength = _Core.ReadByte(); //7	1	3	3	
            //totalling 4 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteByte((byte)State); //4	1	0	0	_Core._SweepState_t
            _Core.WriteByte((byte)Error); //5	1	1	1	_Core._SweepError_t
            _Core.WriteBool(Paused); //6	1	2	2	boolean
            _Core.WriteByte(QueueLength); //7	1	3	3	
                                          //totalling 4 bytes
        }
    }
}
