/*
 * States reported as IPAData.RTFData.State, from disconnected through sweeps.
 */
namespace Gardezo.IpaCommon
{
	public enum DTPState
	{
		Disconnected,
		NotConfigured,
		Ready,
		Calibration,
		RLTest,
		RLSweep,
		DTPSweep
	}
}
