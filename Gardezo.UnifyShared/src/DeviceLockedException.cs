/*
 * Exception carrying a device identifier, readable but set only by its constructor.
 */
using System;

namespace Gardezo.UnifyShared
{
	public class DeviceLockedException : Exception
	{
		public string Identifier { get; private set; }

		public DeviceLockedException(string identifier)
		{
			Identifier = identifier;
		}
	}
}
