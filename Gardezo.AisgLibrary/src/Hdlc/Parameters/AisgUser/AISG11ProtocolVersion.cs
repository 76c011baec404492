/*
 * Holds one single-byte AISG user parameter and converts it to and from its one-byte raw form.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
    public class AISG11ProtocolVersion: AISGUserParameterBase
    {
        public AISG11ProtocolVersion() : base( AISGUserParameter.AISG11ProtocolVersion )
        {
        }

        /// <summary>
        /// The byte passed here becomes Value.
        /// </summary>
        public AISG11ProtocolVersion( byte address ) : base( AISGUserParameter.AISG11ProtocolVersion ) {
            _Value = address;
        }

        internal AISG11ProtocolVersion(byte[] rawData) : base(AISGUserParameter.AISG11ProtocolVersion)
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
            // Only a one-byte array is taken; null, empty or longer input leaves Value at 0 and
            // does not throw.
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
            return "AISG1.1ProtocolVersion=" + _Value.ToString();
        }
    }
}
