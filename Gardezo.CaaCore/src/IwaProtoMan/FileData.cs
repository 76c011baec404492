namespace Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// One file transfer packet of 246 bytes: a 4-byte offset, a fixed 240-byte payload, an end
    /// flag and a section byte.
    /// </summary>
    public class FileData
    {
        public uint Offset;
        public readonly byte[] Data = new byte[240];
        public bool EndBlock;
        public MemorySection Section;

        internal FileData Read(Core _Core)
        {
            Offset = _Core.ReadUInt32(); //4	4	0	0	Byte offset of Data within the file
            // All 240 bytes are always read, so the packet size stays fixed however much of Data
            // the file actually fills.
            for (int i = 0; i < 240; i++)
            {
                Data[i] = _Core.ReadByte(); //5	240	4	4	Requested file data
            }
            EndBlock = _Core.ReadBool(); //6	1	244	F4	Indicates last packet of file
            Section = (MemorySection)_Core.ReadByte(); //7	1	245	F5	_Core._CfgDataType_t Section ID of file
            // totalling 246 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(Offset); //4	4	0	0	Byte offset of Data within the file
            // The whole buffer is always sent; unused tail bytes go out as whatever Data holds.
            for (int i = 0; i < 240; i++)
            {
                _Core.WriteByte(Data[i]); //5	240	4	4	Requested file data
            }
            _Core.WriteBool(EndBlock); //6	1	244	F4	Indicates last packet of file
            _Core.WriteByte((byte)Section); //7	1	245	F5	_Core._CfgDataType_t Section ID of file
        }
    }
}
