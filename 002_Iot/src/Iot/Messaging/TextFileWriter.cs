using System.IO;
using System.Text;

namespace Iot.Messaging
{
	/// <summary>
	/// Writes text to a file as UTF-8 without a byte order mark (the MQTT session state file).
	/// </summary>
	internal class TextFileWriter
	{
		private StreamWriter writer;

		public TextFileWriter(string path)
		{
			writer = new StreamWriter(path, false, new UTF8Encoding(false));
		}

		public void Write(string text)
		{
			writer.Write(text);
		}

		/// <summary>
		/// Flushes what was written to the file.
		/// </summary>
		public void Flush()
		{
			writer.Flush();
		}

		public void Close()
		{
			writer.Close();
		}
	}
}
