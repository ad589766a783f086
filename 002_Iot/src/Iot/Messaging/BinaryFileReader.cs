using System.IO;

namespace Iot.Messaging
{
	/// <summary>
	/// Reads a file (the MQTT session state file).
	/// </summary>
	internal class BinaryFileReader
	{
		private FileStream file;

		public BinaryFileReader(string path)
		{
			file = new FileStream(path, FileMode.Open, FileAccess.Read);
		}

		/// <summary>
		/// The length of the file.
		/// </summary>
		public int GetLength()
		{
			return (int)file.Length;
		}

		/// <summary>
		/// Reads count bytes into buffer at offset (fewer only at the end of the file).
		/// </summary>
		public void Read(byte[] buffer, int offset, int count)
		{
			int read;
			while (count > 0 && (read = file.Read(buffer, offset, count)) > 0)
			{
				offset += read;
				count -= read;
			}
		}

		public void Close()
		{
			file.Close();
		}
	}
}
