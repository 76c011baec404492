/*
 * Pairs a signed 16-bit value with an Updated flag and serialises them as 3 bytes, the value
 * first.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class ValidatedInt16
    {
        public short Value;
        public bool Updated;

        internal ValidatedInt16 Read(Core _Core)
        {
            Value = _Core.ReadInt16();
            Updated = _Core.ReadBool();
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteInt16(Value);
            _Core.WriteBool(Updated);
        }
    }
}
