using System;
using System.Text;

namespace Iot.Messaging {
  /// <summary>
  /// One WebSocket frame (RFC 6455). Built by the client, it is serialised (Encode) with a random
  /// mask, as the protocol requires of client frames; a payload longer than the maximum frame
  /// size is split into extra continuation frames (GetPartCount, GetPart). As a parser (Parse) it reads one frame at a
  /// time and keeps the message that its fragments make up.
  /// </summary>
  internal class WebSocketFrame {
    private int opcode = 0;
    private bool fin = true;
    private byte[] payload = ComponentBase.EmptyBytes;
    private WebSocketFrame[] parts = new WebSocketFrame[0];

    // Parser state: the message so far, the last fragment, and whether a message or a fragment is ready.
    private byte[] message = ComponentBase.EmptyBytes;
    private byte[] fragment = ComponentBase.EmptyBytes;
    private bool complete = false;
    private bool fragmentReady = false;

    public WebSocketFrame() {
    }

    /// <summary>
    /// A frame of the given opcode with length bytes of data from offset. With maxFrameSize above
    /// 0 a longer payload is cut into frames of that size: this one carries the first part and
    /// GetPart(i) the others, the last of which carries fin.
    /// </summary>
    public WebSocketFrame(int version, int opcode, bool fin, byte[] data, int offset, int length, int maxFrameSize) {
      this.opcode = opcode;
      int first = (maxFrameSize > 0 && length > maxFrameSize) ? maxFrameSize : length;
      payload = EncodingHelper.CopyBytes(data, offset, first);
      int count = (maxFrameSize > 0 && length > first) ? (length - first + maxFrameSize - 1) / maxFrameSize : 0;
      parts = new WebSocketFrame[count];
      for (int i = 0; i < count; i++) {
        int start = first + i * maxFrameSize;
        parts[i] = new WebSocketFrame(version, 0, false, data, offset + start, Math.Min(maxFrameSize, length - start), -1);
      }
      SetFin(fin);
    }

    /// <summary>
    /// A close frame with a two-byte status code and a UTF-8 reason.
    /// </summary>
    public static WebSocketFrame CreateCloseFrame(int version, int code, string reason, bool fin) {
      byte[] text = EncodingHelper.StringToBytes(reason == null ? "" : reason);
      byte[] data = new byte[2 + text.Length];
      data[0] = (byte)(code >> 8);
      data[1] = (byte)code;
      Array.Copy(text, 0, data, 2, text.Length);
      return new WebSocketFrame(version, 8, fin, data, 0, data.Length, -1);
    }

    /// <summary>
    /// The text of a close status code.
    /// </summary>
    public static string GetCloseStatusText(int code) {
      switch (code) {
        case 1000: return "Normal closure";
        case 1001: return "Going away";
        case 1002: return "Protocol error";
        case 1003: return "Unsupported data";
        case 1005: return "No status received";
        case 1006: return "Abnormal closure";
        case 1007: return "Invalid frame payload data";
        case 1008: return "Policy violation";
        case 1009: return "Message too big";
        case 1010: return "Mandatory extension";
        case 1011: return "Internal server error";
        case 1015: return "TLS handshake failure";
        default: return "Unknown status code " + code;
      }
    }

    /// <summary>
    /// Whether length bytes of data from offset are valid UTF-8 text.
    /// </summary>
    public static bool IsValidUtf8(byte[] data, int offset, int length) {
      try {
        new UTF8Encoding(false, true).GetString(data, offset, length);
        return true;
      }
      catch (ArgumentException) {
        return false;
      }
    }

    /// <summary>
    /// The big-endian unsigned integer in length bytes of data from offset.
    /// </summary>
    public static long ReadBigEndian(byte[] data, int offset, int length) {
      long value = 0;
      for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
      return value;
    }

    /// <summary>
    /// Sets the FIN bit; with extra parts it goes on the last one.
    /// </summary>
    public void SetFin(bool value) {
      if (parts.Length > 0) {
        fin = false;
        parts[parts.Length - 1].fin = value;
      }
      else {
        fin = value;
      }
    }

    public int GetPartCount() {
      return parts.Length;
    }

    public WebSocketFrame GetPart(int index) {
      return parts[index];
    }

    /// <summary>
    /// The frame on the wire, masked with a random key.
    /// </summary>
    public byte[] Encode() {
      int length = payload.Length;
      int lengthBytes = length < 126 ? 0 : (length <= 0xffff ? 2 : 8);
      byte[] frame = new byte[2 + lengthBytes + 4 + length];
      frame[0] = (byte)((fin ? 0x80 : 0) | (opcode & 0x0f));
      frame[1] = (byte)(0x80 | (lengthBytes == 0 ? length : (lengthBytes == 2 ? 126 : 127)));
      for (int i = 0; i < lengthBytes; i++) frame[2 + i] = (byte)((long)length >> (8 * (lengthBytes - 1 - i)));
      byte[] mask = SecureRandom.GetBytes(4);
      int start = 2 + lengthBytes;
      Array.Copy(mask, 0, frame, start, 4);
      for (int i = 0; i < length; i++) frame[start + 4 + i] = (byte)(payload[i] ^ mask[i % 4]);
      return frame;
    }

    /// <summary>
    /// Reads one frame from data at offset and returns the bytes it used, or 0 when the frame is
    /// not complete yet. Afterwards IsComplete() tells whether a message (or a control frame) is complete
    /// and IsFragmentReady() whether a fragment of a longer message is ready.
    /// </summary>
    public int Parse(byte[] data, int offset) {
      fragmentReady = false;
      int available = data.Length - offset;
      if (available < 2) return 0;
      bool last = (data[offset] & 0x80) != 0;
      int code = data[offset] & 0x0f;
      bool masked = (data[offset + 1] & 0x80) != 0;
      long length = data[offset + 1] & 0x7f;
      int header = 2;
      if (length == 126 || length == 127) {
        int lengthBytes = length == 126 ? 2 : 8;
        if (available < header + lengthBytes) return 0;
        length = ReadBigEndian(data, offset + header, lengthBytes);
        header += lengthBytes;
      }
      int maskStart = offset + header;
      if (masked) header += 4;
      if (available < header + length) return 0;

      byte[] body = EncodingHelper.CopyBytes(data, offset + header, (int)length);
      if (masked) {
        for (int i = 0; i < body.Length; i++) body[i] = (byte)(body[i] ^ data[maskStart + i % 4]);
      }

      if (code >= 8) {
        // Control frames stand alone.
        opcode = code;
        message = body;
        complete = true;
      }
      else {
        if (code != 0) {
          opcode = code;
          message = body;
        }
        else {
          byte[] joined = new byte[message.Length + body.Length];
          Array.Copy(message, joined, message.Length);
          Array.Copy(body, 0, joined, message.Length, body.Length);
          message = joined;
        }
        complete = last;
        fragmentReady = !last;
      }
      fragment = body;
      return header + (int)length;
    }

    public bool IsComplete() {
      return complete;
    }

    public bool IsFragmentReady() {
      return fragmentReady;
    }

    /// <summary>
    /// The opcode of the message (of its first fragment).
    /// </summary>
    public int GetOpcode() {
      return opcode;
    }

    /// <summary>
    /// The payload of the message: its fragments since the last ClearFragment() joined.
    /// </summary>
    public byte[] GetMessage() {
      return message;
    }

    /// <summary>
    /// The payload of the last fragment.
    /// </summary>
    public byte[] GetFragment() {
      return fragment;
    }

    /// <summary>
    /// Resets the parser for the next message.
    /// </summary>
    public void Reset() {
      opcode = 0;
      message = ComponentBase.EmptyBytes;
      fragment = ComponentBase.EmptyBytes;
      complete = false;
      fragmentReady = false;
    }

    /// <summary>
    /// Drops the fragment that was handed on, so that the message payload holds only what
    /// follows; the opcode is kept.
    /// </summary>
    public void ClearFragment() {
      message = ComponentBase.EmptyBytes;
      fragment = ComponentBase.EmptyBytes;
      fragmentReady = false;
    }
  }
}
