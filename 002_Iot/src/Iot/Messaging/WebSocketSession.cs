/*
 * Runs a WebSocket client session over an HTTP-capable socket base class. SetConnection(true)
 * sends an upgrade request built by WriteHandshake, checks the reply with ValidateHandshake and
 * then switches to frame mode. Send and SendStream wrap outgoing data in frames, and SendFrame
 * serializes all writes through syncRoot and the sending flag. Incoming bytes pass through
 * ProcessReceivedBytes, which answers pings, completes close handshakes and forwards data to the
 * WebSocketEvents owner. The integer state field links these paths: 0 while the handshake runs, 1
 * while open, 2 while a close is pending and 3 when closed.
 */
namespace Iot.Messaging {
  internal class WebSocketSession : SocketClientBase {
    private WebSocketEvents events = null;
    /// <summary>
    /// Session phase. Connecting sets it to 0, success to 1, a started close to 2, and reset,
    /// failure or a finished close to 3.
    /// </summary>
    private int state = 3;
    /// <summary>
    /// 0 picks text or binary by UTF-8 validity, 1 forces text, 2 forces binary, and any other
    /// value in Send is used as the raw opcode.
    /// </summary>
    private int frameType = 0;
    private string origin = "";
    private string subProtocol = "";
    private int maxFrameSize = 131072;
    private WebSocketFrame frame = new WebSocketFrame();
    /// <summary>
    /// Holds received bytes that have not yet been parsed into frames, including bytes that arrived
    /// with the handshake response.
    /// </summary>
    private ByteStream inputBuffer = new ByteStream();
    /// <summary>
    /// True while a SendFrame call owns the wire; other callers wait in SendFrame until it is
    /// cleared.
    /// </summary>
    private bool sending = false;
    private int closeCode = 1000;
    private string closeReason = WebSocketFrame.GetCloseStatusText(1000);
    /// <summary>
    /// -1 means no code was set through the DisconnectStatusCode setting, so the next close uses
    /// 1000.
    /// </summary>
    private int disconnectCode = -1;
    private string disconnectDescription = "";
    /// <summary>
    /// Written by WriteHandshake and read back by ValidateHandshake, so the request must be built
    /// before the response is checked.
    /// </summary>
    private string handshakeKey = "";
    private global::ByteStream dataStream = null;
    /// <summary>
    /// When true, only complete messages are delivered; when false, partial fragments are passed on
    /// as they arrive.
    /// </summary>
    private bool bufferMessage = false;
    private int bytesSent = 0;

    public WebSocketSession(object owner, object context) : base(owner, context) {
      // The events sink is set only when the owner implements WebSocketEvents; otherwise every
      // Notify and Fire call below does nothing.
      if (owner is WebSocketEvents) {
        events = (WebSocketEvents)owner;
      }
      ResetSession();
    }
    public bool IsOpen() {
      // During the handshake the session counts as open whenever the transport is up; otherwise
      // the session must also be fully open.
      if (state == 0) {
        return IsTransportConnected();
      } else {
        return IsTransportConnected() && state == 1;
      }
    }
    public void SetConnection(bool connect) {
      int statusCode;
      string statusText;
      if (connect) {
        // A session that is open only in state, with its transport gone, may reconnect without
        // closing first.
        if (state == 1 && IsTransportConnected()) {
          throw new AmqpException(104, "Already connected. If you want to reconnect, close the current connection first.");
        }
        bytesSent = 0;
        state = 0;
        this.SetHttpMinorVersion(1);
        base.SetKeepAlive(true);
        SendRequest(1);
        statusCode = 
HttpStatus.Parse(GetStatusCode(GetStatusLine()));
        statusText = GetReasonPhrase(GetStatusLine());
        // Any status other than 101 Switching Protocols means the server refused the upgrade, so
        // the session returns to closed without sending a close frame.
        if (!(statusCode == 101)) {
          state = 3;
          this.OnConnectionStatus("Websocket connection broken.", statusCode, statusText, "");
        }
        else {
        if (!ValidateHandshake()) {
          // The server accepted the upgrade but its headers fail the checks, so a protocol-error
          // close (1002) is sent and the session is left closing.
          statusCode = 1002;
          statusText = WebSocketFrame.GetCloseStatusText(1002);
          this.OnError(4003, "Invalid handshake packet.");
          this.OnConnectionStatus("Websocket connection broken.", statusCode, statusText, "");
          this.SendFrame(WebSocketFrame.CreateCloseFrame(13, statusCode, statusText, true));
          state = 2;
        } else {
          this.StartBody(false, GetContentLength());
          OnConnectionStatus("Websocket connection complete.", 0, "OK", "");
          this.NotifyConnectResult(0, "OK");
          state = 1;
          // Frames that came in with the handshake response were held in inputBuffer; this empty
          // call, made after state becomes 1, parses them.
          ProcessReceivedBytes(ComponentBase.EmptyBytes,
false
		  );
          SetRawMode(true);
          OnReadyToSend();
        }
        }
      } else {
        if (!(state == 1)) {
          return;
        }
        state = 2;
        try {
          // For example, with DisconnectStatusCode set to 4000 and no description, the close frame
          // carries code 4000 and the standard text for that code. Both settings are then cleared
          // so they apply to one close only.
          closeCode = (disconnectCode > -1) ? disconnectCode : 1000;
          closeReason = IsEmpty(disconnectDescription) ? WebSocketFrame.GetCloseStatusText(closeCode) : disconnectDescription;
          disconnectCode = -1;
          disconnectDescription = "";
          try {
            this.SendFrame(WebSocketFrame.CreateCloseFrame(13, closeCode, closeReason, true));
          }
          catch (AmqpException e) {
            throw new AmqpException(4002, e.GetDescription());
          }
          // The loop ends once ProcessReceivedBytes gets the peer's close reply and sets state to
          // 3, or once the transport drops.
          while (IsTransportConnected() && (state == 2)) {
            // A peer that drops the transport instead of replying also ends the close.
            try { WaitStep(); } catch (AmqpException) { if (IsTransportConnected()) throw; pendingError = null; }
            CheckReplyTimeout();
          }
        }
        finally {
          // Whatever happened, including an exception, the session ends up closed.
          state = 3;
        }
      }
    }
    public void SetFrameType(int type) {
      frameType = type;
    }
    public override void Send(byte[] data, int offset, int length) {
      int opcode;
      // Null or empty data is ignored before the state check, so it returns quietly even when not
      // connected.
      if ((data == null) || (data.Length == 0)) {
        return;
      }
      if (!(state == 1)) {
        throw new AmqpException(1117, "Action impossible while not connected.");
      }
      opcode = 2;
      switch (frameType) {
        case 0: {
          // For example, the bytes of "hi" go out as a text frame (opcode 1), while a buffer
          // holding 0xFF fails UTF-8 validation and goes out as binary (opcode 2).
          opcode = WebSocketFrame.IsValidUtf8(data, offset, length) ? 1 : 2;
          break;
        }
        case
 1: {
          opcode = 1;
          break;
        }
        case 2: {
          opcode = 2;
          break;
        }
        default: {
          opcode = frameType;
          break;
        }
      }
      // Zeroed before the send and set only after SendFrame returns, so a failed send leaves
      // GetBytesSent at 0.
      bytesSent = 0;
      SendFrame(new WebSocketFrame(13, opcode, true, data, offset, length, maxFrameSize));
      bytesSent = length;
    }
    public void SetSubProtocol(string protocol) {
      subProtocol = protocol;
    }
    public int GetBytesSent() {
      return bytesSent;
    }
    public void ConnectTo(string url) {
      SetUrl(url);
      SetConnection(true);
    }
    public void Disconnect() {
      SetConnection(false);
    }
    /// <summary>
    /// A query returns the current value as a string. StatusLine, TransferredData and URL are
    /// read-only, so setting them falls through and returns an empty string. Names not matched here
    /// go to the base class.
    /// </summary>
    protected internal override string HandleConfigSetting(FrameReader option) {
      if (option.IsNamed("StatusLine")) {
        if (option.IsQuery()) {
          return GetStatusLine();
        }
      }
      else {
        if (option.IsNamed("TransferredData")) {
          if (option.IsQuery()) {
            // Latin-1 maps each body byte to one character, so the text has one character for
            // every byte.
            return EncodingHelper.Latin1BytesToString(GetResponseBody());
          }
        }
        else {
          if (option.IsNamed("MaxFrameSize")) {
            if (option.IsQuery()) {
              return "" + maxFrameSize;
            }
            maxFrameSize = option.GetInt();
          }
          else {
            if (option.IsNamed("DisconnectStatusCode")) {
              if (option.IsQuery()) {
                return "" + disconnectCode;
              }
              disconnectCode = option.GetInt();
            }
            else {
              if (option.IsNamed("DisconnectStatusDescription")) {
                if (option.IsQuery()) {
                  return disconnectDescription;
                }
                disconnectDescription = option.GetValue();
              }
              else {
                if (option.IsNamed("BufferMessage")) {
                  if (option.IsQuery()) {
                    return "" + bufferMessage;
                  }
                  bufferMessage = option.GetBool();
                }
                else {
                  if (option.IsNamed("URL")) {
                    if (option.IsQuery()) {
                      return "" + GetUrl();
                    }
                  }
                  else {
                    return base.HandleConfigSetting(option);
                  }
                }
              }
            }
          }
        }
      }
      return "";
    }
    protected internal override void OnStart() {
    }
    protected internal override void WriteHandshake(StringAccumulator request) {
      request.Append("Upgrade: websocket").Append("\r\n");
      request.Append("Connection: Upgrade").Append("\r\n");
      // A fresh random 16-byte key is made for each request, so a stale Sec-WebSocket-Accept from
      // an earlier connection cannot match.
      handshakeKey = EncodingHelper.Base64Encode(Iot.Messaging.SecureRandom.GetBytes(16));
      request.Append("Sec-WebSocket-Key: " + handshakeKey).Append("\r\n");
      request.Append("Sec-WebSocket-Version: " + 13).Append("\r\n");
      if (!IsEmpty(subProtocol)) {
        request.Append("Sec-WebSocket-Protocol: " + subProtocol).Append("\r\n");
      }
      // An unset origin is sent as the literal value null.
      request.Append("Origin: " + (IsEmpty(origin) ? "null" : origin)).Append("\r\n");
    }
    public override void ProcessReceivedBytes(byte[] data, bool last) {
      int consumed;
      byte[] pingData;
      byte[] closeData;
      byte[] payload;
      try {
        switch (state) {
          case 1:
          case 2: {
            inputBuffer.WriteBytes(data);
            consumed = 0;
            do {
              // Parse returns how many bytes it used, and those bytes are removed from the front
              // of the buffer. If neither a whole frame nor a deliverable fragment is ready, the
              // loop stops and waits for more bytes.
              consumed = frame.Parse(inputBuffer.ToBytes(), 0);
              inputBuffer.Remove(0, consumed);
              if (!frame.IsComplete() && !frame.IsFragmentReady()) {
                break;
              }
              if (frame.IsComplete() || !bufferMessage) {
                switch (frame.GetOpcode()) {
                  case 9: {
                    pingData = frame.GetMessage();
                    // A ping is answered at once with a pong (opcode 10) that echoes the ping
                    // payload.
                    SendFrame(new WebSocketFrame(13, 10, true, pingData, 0, pingData.Length, -1));
                    break;
                  }
                  case 8: {
                    // In state 2 this close frame is the peer's reply to our own close. The code
                    // and reason stored by SetConnection are reported, and dropping the transport
                    // ends the wait loop there.
                    if (state == 2) {
                      NotifyDisconnected(closeCode, closeReason);
                      state = 3;
                      DropTransport(false, false);
                    }
                    else {
                      state = 2;
                      closeCode = 1000;
                      closeReason = WebSocketFrame.GetCloseStatusText(closeCode);
                      closeData = frame.GetMessage();
                      if ((closeData != null) && (closeData.Length > 0)) {
                        // The first two payload bytes are a big-endian close code and the rest is
                        // UTF-8 reason text; for example 0x03 0xE8 followed by "bye" gives code
                        // 1000 and reason "bye".
                        closeCode = (int)WebSocketFrame.ReadBigEndian(closeData, 0, 2);
                        closeReason = EncodingHelper.BytesToString(closeData, 2, closeData.Length - 2);
                        if (IsEmpty(closeReason)) {
                          closeReason = WebSocketFrame.GetCloseStatusText(closeCode);
                        }
                      }
                      try {
                        try {
                          // A failure to send our close reply is ignored, so the finally block
                          // still reports the disconnect and drops the transport.
                          SendFrame(WebSocketFrame.CreateCloseFrame(13, 1000, WebSocketFrame.GetCloseStatusText(1000), true));
                        }
                        catch (System.Exception) {
                        }
                      }
                      finally {
                        NotifyDisconnected(closeCode, closeReason);
                        state = 3;
                        DropTransport(false, false);
                      }
                    }
                    break;
                  }
                  default: {
                    payload = null;
                    if (frame.IsComplete()) {
                      payload = frame.GetMessage();
                    }
                    else {
                      payload = frame.GetFragment();
                    }
                    // Pong payloads are kept out of dataStream but are still passed to
                    // NotifyMessage below.
                    if (frame.GetOpcode() != 10) {
                      try {
                        if (dataStream != null) {
                          dataStream.Write(payload);
                        }
                      }
                      catch (System.Exception e) {
                        SetError(e);
                      }
                    }
                    if ((payload != null) && (payload.Length > 0)) {
                      NotifyMessage(frame.GetOpcode(), payload, frame.IsComplete());
                    }
                    break;
                  }
                }
                // A complete frame is cleared for the next message. A delivered fragment only
                // drops its used bytes, so the partly received message keeps its state.
                if (frame.IsComplete()) {
                  frame.Reset();
                }
                else {
                  frame.ClearFragment();
                }
              }
            }
            while ((consumed > 0) && (inputBuffer.GetLength() > 0));
            break;
          }
          case 0: {
            // In this response state, raw bytes bypass HTTP parsing and go into inputBuffer. On
            // the last chunk the base class's responseBody is added too, and the call at 67 later
            // parses them all as frames.
            if (responseState == 3) {
              inputBuffer.WriteBytes(data);
              if (last) inputBuffer.WriteBytes(responseBody);
            }
            else {
              base.ProcessReceivedBytes(data, last);
            }
            break;
          }
          default: {
            base.ProcessReceivedBytes(data, last);
            break;
          }
        }
      }
      catch (System.Exception e) {
        // Exceptions are routed to SetError rather than thrown, because this method runs on the
        // receive path.
        SetError((e is AmqpException) ? 
((AmqpException)e) : new AmqpException(e));
      }
    }
    public override void SendStream(global::ByteStream stream, bool closeStream) {
      byte[] chunk;
      int read;
      WebSocketFrame pending;
      int pendingLength;
      int opcode;
      if (!(state == 1)) {
        throw new AmqpException(1117, "Action impossible while not connected.");
      }
      try {
        if (!NonBlocking.IsSupported() && (GetConnectionTimeout() == 0)) {
          throw new AmqpException(702, "This operation cannot be performed in a non-blocking manner.");
        }
        chunk = new byte[maxFrameSize];
        read = -1;
        pending = null;
        pendingLength = 0;
        opcode = 2;
        // Streams are sent as binary unless frameType is 1. Other custom frame types still use
        // opcode 2 here.
        switch (frameType) {
          case 0:
          case 2: {
            opcode = 2;
            break;
          }
          case 1: {
            opcode = frameType;
            break;
          }
        }
        bytesSent = 0;
        // One frame is held back so the final one can carry FIN. For example, if 300000 bytes
        // arrive as reads of 131072, 131072 and 37856, the frames are binary without FIN,
        // continuation (opcode 0) without FIN, then continuation with FIN.
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
          lock (syncRoot) {
            if (pending != null) {
              pending.SetFin(false);
              SendFrame(pending);
              bytesSent += chunk.Length;
            }
            pending = new WebSocketFrame(13, opcode, true, chunk, 0, read, -1);
            pendingLength = read;
            opcode = 0;
          }
        }
        if (pending != null) {
          pending.SetFin(true);
          SendFrame(pending);
          bytesSent += pendingLength;
        }
      }
      catch (System.IO.IOException e) {
        throw new AmqpException(305, "Cannot read from stream: " + AmqpException.GetMessageText(e));
      }
      finally {
        try {
          // The stream is closed only on request, and a close failure is ignored so it cannot hide
          // the outcome of the send.
          if (closeStream) if (stream
 != null) stream.Close();
        }
        catch (System.IO.IOException) {
        }
      }
    }
    /// <summary>
    /// Restores every setting to its default and sets WS and WSS as the plain and secure URL
    /// schemes.
    /// </summary>
    private void ResetSession() {
      state = 3;
      frameType = 0;
      origin = "";
      subProtocol = "";
      maxFrameSize = 131072;
      frame.Reset();
      inputBuffer.Clear();
      sending = false;
      closeCode = 1000;
      closeReason = WebSocketFrame.GetCloseStatusText(1000);
      disconnectCode = -1;
      disconnectDescription = "";
      handshakeKey = "";
      dataStream = null;
      bufferMessage = false;
      bytesSent = 0;
      SetHttpMinorVersion(1);
      base.SetKeepAlive(true);
      defaultScheme = plainScheme = "WS";
      secureScheme = "WSS";
    }
    private bool ValidateHandshake() {
      HttpHeader header = Iot.Messaging.HttpHeaders.Find(responseHeaders, "Upgrade");
      string value;
      byte[] expected;
      if (header == null) return false; else {
        value = header.GetValue().ToLower();
        
	    if (value.IndexOf("websocket") < 0) return false; else {
          header = Iot.Messaging.HttpHeaders.Find(responseHeaders, "Connection");
          if (header == null) return false; else {
            value = header.GetValue().ToLower();
            if (value.IndexOf("upgrade") < 0) return false; else {
              // The stored request key is joined with the fixed WebSocket GUID and hashed; the
              // server's Sec-WebSocket-Accept must contain the Base64 of that hash. Case is
              // ignored in the comparison.
              expected = EncodingHelper.StringToLatin1Bytes(handshakeKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11");
              expected = EncodingHelper.ComputeHash(7, expected);
              header = Iot.Messaging.HttpHeaders.Find(responseHeaders, "Sec-WebSocket-Accept");
              if (header == null) return false; else {
                value = header.GetValue().ToLower();
              
				if (value.IndexOf(EncodingHelper.Base64Encode(expected).ToLower()) < 0) return false; else {
                  header = Iot.Messaging.HttpHeaders.Find(responseHeaders, "Sec-WebSocket-Protocol");
                  if (header != null) {
                    value = header.GetValue().ToLower();
                    // A server subprotocol is accepted only if one was requested and the server's
                    // value appears inside the requested string. For example, a request for "chat,
                    // superchat" and a reply of "chat" pass, and subProtocol becomes "chat".
                    if (IsEmpty(subProtocol) || subProtocol.ToLower().IndexOf(value) < 0) {
                      return false;
                    }
                    subProtocol = header.GetValue();
                  }
                  return true;
                }
              }
            }
          }
        }
      }
    }
    private void SendFrame(WebSocketFrame outgoing) {
      int index;
      if (outgoing == null) return;
      // Waits for any other send in progress so frames from different callers are never
      // interleaved on the wire; the check and the set are made under the lock, so only one
      // caller passes.
      lock (syncRoot) {
        while (sending) {
          WaitStep();
        }
        sending = true;
      }
      try {
        lock (syncRoot) {
          try {
                        // A send failure drops the transport and is rethrown as error 4001, so the
                        // connection is not left half-written.
                        SendRaw(outgoing.Encode(), 1);
          }
          catch (System.Exception e) {
            DropTransport(false, false);

			throw new AmqpException(e, 4001, "Error sending packet: " + AmqpException.GetMessageText(e));   
          }
        }
        // Some frames have further parts; each part is sent after the main encoding, and each
        // write takes the lock separately.
        for (index = 0; index < outgoing.GetPartCount(); index++) {
          lock (syncRoot) {
            try {
                            SendRaw(outgoing.GetPart(index).Encode(), 1);
            }
            catch (System.Exception e) {
              DropTransport(false, false);
              throw new AmqpException(e, 4001, "Error sending packet: " + AmqpException.GetMessageText(e));
            }
          }
        }
      }
      finally {
        // Cleared in the finally block so that a failed send does not leave other senders waiting
        // forever.
        sending = false;
      }
    }
    public virtual void NotifyConnectResult(int code, string description) {
      if (events != null) {
        events.FireConnected(code, description);
      }
    }
    public
 override void OnConnectionStatus(string message, int code, string description, string extra) {
      if (events != null) {
        events.FireConnectionStatus(message, code, description);
      }
    }
    public virtual void NotifyMessage(int opcode, byte[] payload, bool complete) {
      if (events != null) {
        events.FireMessage(opcode, payload, complete);
      }
    }
    public virtual void NotifyDisconnected(int code, string description) {
      OnConnectionStatus("Websocket disconnected.", code, description, "");
      if (events != null) {
        events.FireDisconnected(code, description);
      }
    }
    /// <summary>
    /// Handles a transport loss. During a close it reports the stored close code; while connecting
    /// or open it reports 1001. Nothing is reported if the session was already closed, so a close
    /// that already notified is not reported twice.
    /// </summary>
    public override void OnDisconnected(int code, string description) {
      if (state == 2) {
        NotifyDisconnected(closeCode, closeReason);
      }
      else {
        if (!(state == 3)) {
          NotifyDisconnected(1001, WebSocketFrame.GetCloseStatusText(1001));
        }
      }
      state = 3;
    }
    public override void OnError(int code, string description) {
      if (events != null) {
        events.FireError(code, description);
      }
    }
    public override void NotifyHeader(string name, string value) {
      if (events != null) {
        events.FireHeader(name, value);
      }
    }
    public override void OnReadyToSend() {
      // The ready-to-send event is suppressed unless the session is fully open.
      if (!(state == 1)) return;
      if (events != null) {
        events.FireReadyToSend();
      }
    }
    public override void NotifyRedirect(string name, bool[] flags) {
      if (events != null) {
        events.FireRedirect(name, flags);
      }
    }
    public override void NotifySetCookie(string first, string second, string third, string fourth, string fifth, bool flag) {
      if (events != null) {
        events.FireSetCookie(first, second, third, fourth, fifth, flag);
      }
    }
    private static bool IsEmpty(string value) {
      return (value == null) || (value.Length == 0);
    }
  }
}
