namespace Iot.Messaging {
  /// <summary>
  /// The owner of a WebSocketSession, when the owner takes its events (ClientEventForwarder
  /// overrides the callbacks instead).
  /// </summary>
  internal interface WebSocketEvents {
    /// <summary>Connected (code 0) or failed.</summary>
    void FireConnected(int code, string description);
    /// <summary>Connection status.</summary>
    void FireConnectionStatus(string connectionEvent, int code, string description);
    /// <summary>A response header.</summary>
    void FireHeader(string name, string value);
    /// <summary>A set-cookie of the response.</summary>
    void FireSetCookie(string first, string second, string third, string fourth, string fifth, bool flag);
    /// <summary>Data of a message (opcode, payload, whether the message is complete).</summary>
    void FireMessage(int opcode, byte[] payload, bool complete);
    /// <summary>Disconnected.</summary>
    void FireDisconnected(int code, string description);
    /// <summary>An error.</summary>
    void FireError(int code, string description);
    /// <summary>Ready to send.</summary>
    void FireReadyToSend();
    /// <summary>A redirect.</summary>
    void FireRedirect(string name, bool[] flags);
  }
}
