using System.IO;

namespace Gardezo.AisgLibrary.Hdlc.Frames
{
	/// <summary>
	/// Represents the information that is to be stored in the I Field of an
	/// HDLC Type II frame. 
	/// </summary>
	public class IFieldContent
	{
		/// <summary>
		/// Grows as bytes are written; each read of Data returns a fresh copy.
		/// </summary>
		private MemoryStream _WritableIFieldData;

		internal IFieldContent()
		{
			_WritableIFieldData = new MemoryStream();
		}

		/// <summary>
		/// Returns the I Field data collected so far.
		/// </summary>
		public byte[] Data
		{
			get { return _WritableIFieldData.ToArray(); }
		}

		/// <summary>
		/// Writes 1 byte of info to the I Field.
		/// </summary>
		/// <param name="data"></param>
		public void Write(byte data)
		{
			_WritableIFieldData.WriteByte(data);
		}

		/// <summary>
		/// Writes a sequence of info bytes  to the I Field.
		/// </summary>
		public void Write(byte[] data)
		{
			// Throws on null, and nothing is written in that case.
			_WritableIFieldData.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Returns the length of the current I field data collected so far.
		/// </summary>
		public int Length
		{
			get { return (int)_WritableIFieldData.Length; }
		}
	}
}
