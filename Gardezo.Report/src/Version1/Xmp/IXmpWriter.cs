/*
 * Reads or writes a media file's metadata string, optionally through a sidecar file.
 */
namespace Gardezo.Report.Version1.Xmp
{
	public interface IXmpWriter
	{
		void ReadFromMedia(string filename, out string metadata, bool useSidecar);

		void WriteToMedia(string filename, string metadata, bool useSidecar);
	}
}
