/*
 * Base record for drive and file listings: a name and path.
 */
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
	public class FileSystemEntry
	{
		public string Name;
		public string Path;
	}
}
