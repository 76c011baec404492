/*
 * Holds one single-byte AISG user parameter and converts it to and from its one-byte raw form.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser
{
    public class AISG20DeviceTypeSubstance : AISGUserParameterBase
    {
        public AISG20DeviceTypeSubstance() : base( AISGUserParameter.AISG20DeviceTypeSubstance ) {
        }

        /// <summary>
        /// The byte given here is stored directly as Value.
        /// </summary>
        public AISG20DeviceTypeSubstance( byte substanceVersion ) : base( AISGUserParameter.AISG20DeviceTypeSubstance ) {
            _Value = substanceVersion;
        }

        internal AISG20DeviceTypeSubstance(byte[] rawData) : base( AISGUserParameter.AISG20DeviceTypeSubstance )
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
            // Value is reset first, so null input or any length other than one byte leaves it at 0
            // and does not throw.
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
            return "AISG2.0DeviceSubstanceVersion=" + _Value.ToString();
        }
    }
}
