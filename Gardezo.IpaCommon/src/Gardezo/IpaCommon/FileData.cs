/*
 * A FileSystemEntry for a file, adding file type and modification time.
 */
using System;
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
	public class FileData : FileSystemEntry
	{
		public FileType Type;
		public DateTime DateModified;
	}
}
