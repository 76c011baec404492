/*
 * Enumerates the preview groups an organization can be enrolled in.
 */
namespace Gardezo.NimbusCommon.Models
{
	public enum PreviewGroup
	{
		None,
		Transmission,
		ChannelPower,
		Free,
		Cheap,
		PimFinder,
		Theremin,
		Experimental,
		MultiIbaTesting,
		DocumentsPortal
	}
}
