/*
 * Carries an optional numeric error code alongside the usual message and inner exception for
 * failures when working with an IPA. Constructors without a number leave ErrorNumber at -1, and
 * ToString puts the code in front of the standard exception text.
 */
using System;
using Gardezo.Platform;

namespace Gardezo.IpaCommon
{
	/// <summary>
	/// An exceptional event that can occur when interacting with an interference
	/// phase analyzer (IPA).
	/// </summary>
	[Preserve(AllMembers = true)]
	public class IpaException : Exception
	{
		/// <summary>
		/// -1 stands for no error number supplied.
		/// </summary>
		private int m_errorNumber = -1;

		public IpaException() : base() { }
		public IpaException(string detailMessage) : base(detailMessage) { }
		public IpaException(int errorNumber, string detailMessage) : base(detailMessage) { m_errorNumber = errorNumber; }
		public IpaException(string detailMessage, Exception e) : base(detailMessage, e) { }
		public IpaException(int errorNumber, string detailMessage, Exception e) : base(detailMessage, e) { m_errorNumber = errorNumber; }

		public int ErrorNumber { get { return m_errorNumber; } }

		public override string ToString()
		{
			// Example: new IpaException(5, "Busy").ToString() begins "Error Number 5:
			// Gardezo.IpaCommon.IpaException: Busy".
			return "Error Number " + ErrorNumber + ": " + base.ToString();
		}
    }
}
