/*
 * Holds eight switch positions as boolean bytes in a fixed order and serialises them to and from a
 * Core stream. The same 8-byte record is embedded in DiagnosticsInfo and in
 * InstrumentStateDefinition right after EnableState.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class SwitchState
    {
        public bool Switch1A;
        public bool Switch1B;
        public bool Switch2A;
        public bool Switch2B;
        public bool Switch3_Def;
        public bool Switch3_Hw;
        public bool Switch4;
        public bool Switch5;

        /// <summary>
        /// Position alone ties a byte to a switch, so Read and Write must keep identical order.
        /// Resizing this record shifts the later fields of both containing records, such as
        /// InstrumentStateDefinition's mode bytes at offset 19.
        /// </summary>
        internal SwitchState Read(Core _Core)
        {
            Switch1A = _Core.ReadBool(); //4	1	0	0	boolean
            Switch1B = _Core.ReadBool(); //5	1	1	1	boolean
            Switch2A = _Core.ReadBool(); //6	1	2	2	boolean
            Switch2B = _Core.ReadBool(); //7	1	3	3	boolean
            Switch3_Def = _Core.ReadBool(); //8	1	4	4	boolean
            Switch3_Hw = _Core.ReadBool(); //9	1	5	5	boolean
            Switch4 = _Core.ReadBool(); //10	1	6	6	boolean
            Switch5 = _Core.ReadBool(); //11	1	7	7	boolean
                                        //totalling 8 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteBool(Switch1A); //4	1	0	0	boolean
            _Core.WriteBool(Switch1B); //5	1	1	1	boolean
            _Core.WriteBool(Switch2A); //6	1	2	2	boolean
            _Core.WriteBool(Switch2B); //7	1	3	3	boolean
            _Core.WriteBool(Switch3_Def); //8	1	4	4	boolean
            _Core.WriteBool(Switch3_Hw); //9	1	5	5	boolean
            _Core.WriteBool(Switch4); //10	1	6	6	boolean
            _Core.WriteBool(Switch5); //11	1	7	7	boolean
                                      //totalling 8 bytes
        }
    }
}
