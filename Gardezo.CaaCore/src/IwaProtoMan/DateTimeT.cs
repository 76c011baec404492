/*
 * Stores a calendar date and time of day as separate small fields and serialises them in a packed
 * 8-byte order: Day, Month, a 16-bit Year, then Second, Minute and Hour.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class DateTimeT
    {
        public byte Day;
        public byte Month;
        public ushort Year;
        public byte Second;
        public byte Minute;
        public byte Hour;

        internal DateTimeT Read(Core _Core)
        {
            Day = _Core.ReadByte(); //4	1	0	0	
            Month = _Core.ReadByte(); //5	1	1	1	
            // Year is the only 16-bit field and sits between the date bytes and the time bytes; no
            // field is range-checked, so a Month of 0 or 13 is read and written as it is.
            Year = _Core.ReadUInt16(); //6	2	2	2	
            Second = _Core.ReadByte(); //7	1	4	4	
            Minute = _Core.ReadByte(); //8	1	5	5	
            Hour = _Core.ReadByte(); //9	1	6	6	
                                     //totalling 8 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteByte(Day); //4	1	0	0	
            _Core.WriteByte(Month); //5	1	1	1	
            _Core.WriteUInt16(Year); //6	2	2	2	
            _Core.WriteByte(Second); //7	1	4	4	
            _Core.WriteByte(Minute); //8	1	5	5	
            _Core.WriteByte(Hour); //9	1	6	6	
                                   //totalling 8 bytes
        }
    }
}
