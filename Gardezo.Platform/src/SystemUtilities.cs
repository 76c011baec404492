using System.Text.RegularExpressions;

namespace Gardezo.Platform
{
	public partial class SystemUtilities
	{
		public static string[] GetSerialPortNames()
		{
			// Returns the ports the operating system reports at the time of the call.
			return System.IO.Ports.SerialPort.GetPortNames();
		}

		public static string[] GetSerialBaudRates()
		{
			return ["9600", "38400", "57600", "115200"];
		}

		[System.Text.RegularExpressions.GeneratedRegex(@"[\/:*?""<>|]")]
		private static partial Regex InvalidFileNameRegex();

		/// <summary>
		/// Validate a file name to make sure that it does not contain illegal characters.
		/// </summary>
		/// <param name="fileName">The file name to check.</param>
		/// <returns><c>True</c> if the file name is valid -- otherwise, <c>false</c></returns>
		public static bool IsValidFileName(string fileName)
		{
			// Only the characters in the pattern are rejected; null, empty and whitespace-only
			// names are also invalid.
			return !string.IsNullOrWhiteSpace(fileName) && !InvalidFileNameRegex().IsMatch(fileName);
		}

		/// <summary>
		/// Given a file name, return a file name that doesn't already exist in the specified directory by
		/// appending a (N) where N is some number.
		/// </summary>
		public static string GetUniqueFileName(string directory, string fileName)
		{
			if (!System.IO.File.Exists(System.IO.Path.Combine(directory, fileName)))
			{
				return fileName;
			}
			// Example: "trace.s1p" already present becomes "trace(2).s1p", then "trace(3).s1p" and
			// so on.
			string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
			string extension = System.IO.Path.GetExtension(fileName);
			// Each candidate costs a file-system check, and a name free now may be taken before
			// the caller uses it.
			for (int n = 2; n <= int.MaxValue; n++)
			{
				string candidate = $"{baseName}({n}){extension}";
				if (!System.IO.File.Exists(System.IO.Path.Combine(directory, candidate)))
				{
					return candidate;
				}
			}
			throw new System.FormatException($"Cannot find a unique file name for '{fileName}' in '{directory}'. All alternative names have been taken.");
		}
	}
}
