using System;

namespace Gardezo.Lapack
{
	/// <summary>
	/// Exception raised by the LAPACK wrapper routines.
	/// </summary>
	public class CLAPACKException : Exception
	{
		/// <summary>
		/// Every solver failure in this wrapper is thrown as this type, with the routine name at
		/// the start of the message.
		/// </summary>
		public CLAPACKException()
			: base()
		{
		}
		public CLAPACKException(string message)
			: base(message)
		{
		}
		public CLAPACKException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
