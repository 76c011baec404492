/*
 * Reports, for one sweep number, either an exception, which may be null, or a list of
 * RtfSweepPoint values; Handled is the only property a receiver can set.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.Platform.Pim
{
	public class DtpCalibrationEventArgs : EventArgs, IMessage
	{
		public DtpCalibrationEventArgs(int sweepNumber, Exception exception = null)
		{
			SweepNumber = sweepNumber;
			Exception = exception;
		}

		public DtpCalibrationEventArgs(int sweepNumber, List<RtfSweepPoint> rtfSweepPoints)
		{
			SweepNumber = sweepNumber;
			RtfSweepPoints = rtfSweepPoints;
		}

		public int SweepNumber { get; private set; }

		public List<RtfSweepPoint> RtfSweepPoints { get; private set; }

		public Exception Exception { get; private set; }

		public bool Handled { get; set; }
	}
}
