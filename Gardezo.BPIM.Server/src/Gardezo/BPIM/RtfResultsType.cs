/*
 * Internal, so this enum is visible only inside its own assembly; its values run from 0 to 3.
 */
namespace Gardezo.BPIM
{
	internal enum RtfResultsType
	{
		Standard,
		Enhanced,
		Prony,
		Peaks
	}
}
