using System;

namespace Iot.Messaging {
	/// <summary>
	/// The STOMP delimiters used by StompFrame: line breaks as bytes, and the characters that header
	/// escaping replaces.
	/// </summary>
	internal static class EmptyArrays {
		/// <summary>Separator between the headers joined by SerializeHeaders.</summary>
		internal static readonly string HeaderSeparator = "\r\n";
		/// <summary>Colon.</summary>
		internal static readonly string Colon = ":";
		/// <summary>Line feed.</summary>
		internal static readonly string Lf = "\n";
		/// <summary>Carriage return.</summary>
		internal static readonly string Cr = "\r";
		/// <summary>LF.</summary>
		internal static readonly byte[] LfBytes = new byte[] {10};
		/// <summary>CRLF (CrLfBytes and CrLfLineBreak).</summary>
		internal static readonly byte[] CrLfBytes = new byte[] {13, 10};
		internal static readonly byte[] CrLfLineBreak = new byte[] {13, 10};
		/// <summary>CRLF CRLF, the end of the headers with CRLF line breaks.</summary>
		internal static readonly byte[] CrLfHeaderEnd = new byte[] {13, 10, 13, 10};
	}
}
