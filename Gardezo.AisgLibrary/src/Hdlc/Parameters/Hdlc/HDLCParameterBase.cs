/*
 * Base for the HDLC parameters, giving each one a one-byte ID taken from HDLCParameter.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc
{
    public abstract class HDLCParameterBase : ParameterBase
    {
        /// <summary>
        /// These byte values are the IDs that are written to and matched in the frame data.
        /// </summary>
        public enum HDLCParameter : byte
        {
            MaxTXIFieldLength = 5,
            MaxRXIFieldLength = 6,
            TXWindowSize = 7,
            RXWindowSize = 8
        }

        private HDLCParameter _ID;

        protected HDLCParameterBase(HDLCParameterBase.HDLCParameter id)
        {
            _ID = id;
        }

        public override byte ID
        {
            get { return (byte)_ID; }
        }
    }
}
