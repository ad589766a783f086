namespace Iot.Messaging {
  internal static class HttpStatus {
    /// <summary>
    /// The integer value of the text (an HTTP status code); 0 when it is not a number.
    /// </summary>
    public static int Parse(string text) {
      int value;
      return int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
    }
  }
}
