using System;

namespace Iot.Messaging {
	/// <summary>
	/// The STOMP delimiters used by StompFrame: line breaks as bytes, and the characters that header
	/// escaping replaces.
	/// </summary>
	internal static class EmptyArrays {
		/// <summary>Separator between the headers joined by SerializeHeaders.</summary>
		internal static readonly string B = "\r\n";
		/// <summary>Colon.</summary>
		internal static readonly string D = ":";
		/// <summary>Line feed.</summary>
		internal static readonly string F = "\n";
		/// <summary>Carriage return.</summary>
		internal static readonly string rg = "\r";
		/// <summary>LF.</summary>
		internal static readonly byte[] rh = new byte[] {10};
		/// <summary>CRLF (E and rj).</summary>
		internal static readonly byte[] E = new byte[] {13, 10};
		internal static readonly byte[] rj = new byte[] {13, 10};
		/// <summary>CRLF CRLF, the end of the headers with CRLF line breaks.</summary>
		internal static readonly byte[] q = new byte[] {13, 10, 13, 10};
	}
}
