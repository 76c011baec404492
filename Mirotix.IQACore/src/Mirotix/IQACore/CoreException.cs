/*
 * An exception usable as an IMessage, carrying a Handled flag that callers can set and read.
 */
using System;

using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
	public class CoreException : Exception, IMessage
	{
		/// <summary>
		/// Chains to the two-argument constructor with no inner exception.
		/// </summary>
		internal CoreException(string m) : this(m, null)
		{
		}

		internal CoreException(string m, Exception e) : base(m, e)
		{
		}

		private bool m_handled;
		public bool Handled
		{
			get
			{
				return m_handled;
			}

			set
			{
				m_handled = value;
			}
		}
	}
}
