/*
 * Holds the Tx and Rx LED flags and serialises them as two boolean bytes, Tx first, in both Read
 * and Write.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class LedState
    {
        public bool TxLED;
        public bool RxLED;

        internal LedState Read(Core _Core)
        {
            TxLED = _Core.ReadBool(); //4	1	0	0	boolean
            RxLED = _Core.ReadBool(); //5	1	1	1	boolean
                                      //totalling 2 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteBool(TxLED); //4	1	0	0	boolean
            _Core.WriteBool(RxLED); //5	1	1	1	boolean
                                    //totalling 2 bytes
        }
    }
}
