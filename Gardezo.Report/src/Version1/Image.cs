using System;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   An image attached to a report.
	/// </summary>
	[Serializable]
	public class Image : Asset
	{
		public Image()
		{
			// Images and their subclasses do not use a sidecar by default.
			UseSidecar = false;
		}
	}
}
