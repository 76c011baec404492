/*
 * Holds one read value, either as a raw T with an optional scaled double, or as an error code with
 * a message. The Raw and Scaled getters throw IpaException when an error code other than 0 is set,
 * so callers should check Error first. The setters never check the error.
 */
namespace Gardezo.IpaCommon
{
    public class Sample<T>
    {
        public Sample()
        {
        }

        public Sample(T raw)
        {
            m_raw = raw;
        }

        public Sample(T raw, double? scaled)
        {
            m_raw = raw;
            m_scaled = scaled;
        }

        /// <summary>
        /// Raw is left as default(T) and Scaled as null, while ErrorString stays an empty string.
        /// </summary>
        public Sample(int? error)
        {
            m_error = error;
        }

        public Sample(int? error, string errString)
        {
            m_error = error;
            m_errString = errString;
        }

        private T m_raw;

        /// <summary>
        /// A null error and an error of 0 both count as success. Any other code makes the read
        /// throw; with the default empty ErrorString and error 5, the message is "Value cannot be
        /// read:  (5)".
        /// </summary>
        public T Raw
        {
            get
            {
                if ((m_error == null) || (m_error == 0))
                {
                    return m_raw;
                }
                else
                {
                    throw new IpaException(string.Format("Value cannot be read: {0} ({1})", m_errString, m_error));
                }
            }
            set { m_raw = value; }
        }

        private double? m_scaled = null;
        public double? Scaled
        {
            get
            {
                if ((m_error == null) || (m_error == 0))
                {
                    return m_scaled;
                }
                else
                {
                    throw new IpaException(string.Format("Value cannot be read: {0} ({1})", m_errString, m_error));                    
                }
            }
            set { m_scaled = value; }
        }

        private int? m_error = null;
        public int? Error
        {
            get { return m_error; }
            set { m_error = value; }
        }

        private string m_errString = "";
        public string ErrorString
        {
            get { return m_errString; }
            set { m_errString = value; }
        }
    }
}
