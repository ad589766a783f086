namespace Iot.Messaging {
  /// <summary>
  /// Header lookup (written Iot.Messaging.HttpHeaders where it is called).
  /// </summary>
  internal static class HttpHeaders {
    /// <summary>
    /// The first header of the list (HttpHeader items) with the given name, compared without
    /// case as HTTP requires; null when there is none.
    /// </summary>
    public static HttpHeader Find(System.Collections.IList headers, string name) {
      foreach (HttpHeader header in headers) {
        if (EncodingHelper.EqualsIgnoreCase(header.GetName(), name)) return header;
      }
      return null;
    }
  }
}
