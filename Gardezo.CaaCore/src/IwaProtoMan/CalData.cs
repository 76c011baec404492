/*
 * Describes a calibration record by a DateTimeT stamp, a 32-bit size and a 16-bit format ID. Read
 * builds a fresh DateTimeT on each call, while Write needs Date to be non-null first.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class CalData
    {
        public DateTimeT Date;
        public uint Size;
        public ushort FileFormatID;

        internal CalData Read(Core _Core)
        {
            Date = new DateTimeT().Read(_Core); //4	8	0	0	_Core._DateTime_t 
            Size = _Core.ReadUInt32(); //5	4	8	8	bytes
            FileFormatID = _Core.ReadUInt16(); //6	2	12	C	
            // totalling 14 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            Date.Write(_Core); //4	8	0	0	_Core._DateTime_t 
            _Core.WriteUInt32(Size); //5	4	8	8	bytes
            _Core.WriteUInt16(FileFormatID); //6	2	12	C	
                                             // totalling 14 bytes
        }
    }
}
