/*
 * Declares a two-member enumeration; Load, declared first, is zero and the default.
 */
using Gardezo.Platform;



namespace Gardezo.PimPalClient
{
	[Preserve(AllMembers = true)]
	public enum StandardType
	{
		Load,
		Source
	}
	
}
