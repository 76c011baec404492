/*
 * Holds one single-byte AISG user parameter and converts it to and from its one-byte raw form.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
    public class AISG203GPPReleaseID : AISGUserParameterBase
    {
        public AISG203GPPReleaseID() : base( AISGUserParameter.AISG203GPPReleaseID )
        {
        }

        /// <summary>
        /// The byte passed here is stored as Value.
        /// </summary>
        public AISG203GPPReleaseID(byte address) : base( AISGUserParameter.AISG203GPPReleaseID )
        {
            _Value = address;
        }

        internal AISG203GPPReleaseID(byte[] rawData) : base( AISGUserParameter.AISG203GPPReleaseID )
        {
            this.RawData = rawData;
        }

        private byte _Value;

        public byte Value { get { return _Value; } set { _Value = value; } }

        internal override byte[] RawData
        {
            get { 
                return new byte[] { _Value };
            }
            // Only an array of exactly one byte sets the value; null, empty or longer input gives
            // 0 without throwing.
            set {
                _Value = 0;
                if (value != null && value.Length == 1)
                {
                    _Value = value[0];
                }
            }
        }

        public override string ToString()
        {
            return "3GPPReleaseID=" + _Value.ToString();
        }
    }
}
