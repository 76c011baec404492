/*
 * Trace kinds, PIM and RL, each in standard and enhanced variants.
 */
namespace Gardezo.IpaCommon
{

   public enum DTPTraceType
   {
		PIMStandard,
		RLStandard,
		PIMEnhanced,
		RLEnhanced
	}
}
