/*
 * Combinable flags with Unknown as zero; for example, NotEnoughPoints | RxFrequencyRangeOutOfRange
 * is 6.
 */
using System;

namespace Gardezo.Platform.Pim;

[Flags]
public enum PimSweepValidity
{
	Unknown = 0,
	Valid = 1,
	NotEnoughPoints = 2,
	RxFrequencyRangeOutOfRange = 4
}
