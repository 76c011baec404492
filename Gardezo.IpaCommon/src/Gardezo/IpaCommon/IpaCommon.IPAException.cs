/*
 * Exception for IPA errors that can carry an error number alongside the message and inner
 * exception. Constructors given no errno leave ErrorNumber at -1, and ToString puts that number in
 * front of the base text.
 */
using System;

namespace Gardezo.IpaCommon
{
	[Platform.Preserve(AllMembers = true)]
	public class IPAException : Exception
	{
		private int m_errno = -1;

		public IPAException() : base() {
		}

		public IPAException(String detailMessage) : 
            base(detailMessage) {
		}

		public IPAException(int errno, String detailMessage) : 
            base(detailMessage) {
			m_errno = errno;
		}

		public IPAException(String detailMessage, Exception e) :
			base(detailMessage, e) {
		}

		public IPAException(int errno, String detailMessage, Exception e) :
			base(detailMessage, e) {
			m_errno = errno;
		}

		public int ErrorNumber
		{
			get { return m_errno; }
		}

        public override String ToString()
        {
            return "Error Number " + ErrorNumber.ToString() + ": " + base.ToString();
        }
    }
}
