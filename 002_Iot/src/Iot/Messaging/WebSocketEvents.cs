namespace Iot.Messaging {
  /// <summary>
  /// The owner of a WebSocketSession, when the owner takes its events (ClientEventForwarder
  /// overrides the callbacks instead).
  /// </summary>
  internal interface WebSocketEvents {
    /// <summary>Connected (code 0) or failed.</summary>
    void x(int code, string description);
    /// <summary>Connection status.</summary>
    void f(string connectionEvent, int code, string description);
    /// <summary>A response header.</summary>
    void f(string name, string value);
    /// <summary>A set-cookie of the response.</summary>
    void f(string first, string second, string third, string fourth, string fifth, bool flag);
    /// <summary>Data of a message (opcode, payload, whether the message is complete).</summary>
    void V(int opcode, byte[] payload, bool complete);
    /// <summary>Disconnected.</summary>
    void Q(int code, string description);
    /// <summary>An error.</summary>
    void O(int code, string description);
    /// <summary>Ready to send.</summary>
    void k();
    /// <summary>A redirect.</summary>
    void J(string name, bool[] flags);
  }
}
