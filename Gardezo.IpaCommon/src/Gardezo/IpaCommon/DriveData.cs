/*
 * A FileSystemEntry for a drive, adding drive type and availability.
 */
using System;
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
	public class DriveData : FileSystemEntry
	{
		public DriveType Type;
		public bool IsAvailable;
	}
}
