namespace Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// A 132-byte calibration transfer block: a 4-byte offset followed by exactly 128 data bytes.
    /// </summary>
    public class CalibrationFileData
    {
        public uint Offset;
        public readonly byte[] Data = new byte[128];

        internal CalibrationFileData Read(Core _Core)
        {
            Offset = _Core.ReadUInt32(); //4	4	0	0	Byte offset of File within the file
            // The count is fixed at 128 regardless of how much of the file remains.
            for (int i = 0; i < 128; i++)
            {
                Data[i] = _Core.ReadByte(); //5	128	4	4	Requested calibration file data
            }
            // totalling 132 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(Offset); //4	4	0	0	Byte offset of File within the file
            for (int i = 0; i < 128; i++)
            {
                _Core.WriteByte(Data[i]); //5	128	4	4	Requested calibration file data
            }
            // totalling 132 bytes
        }
    }
}
