namespace Iot.Messaging {
  /// <summary>
  /// One header of an HTTP response.
  /// </summary>
  internal class HttpHeader {
    private string name;
    private string value;

    public HttpHeader(string name, string value) {
      this.name = name;
      this.value = value;
    }

    public string GetName() {
      return name;
    }

    /// <summary>
    /// The header value.
    /// </summary>
    public string GetValue() {
      return value;
    }
  }
}
