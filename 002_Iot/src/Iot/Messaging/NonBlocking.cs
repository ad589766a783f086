namespace Iot.Messaging {
  internal static class NonBlocking {
    /// <summary>
    /// Whether a blocking operation may run while the timeout is 0 (non-blocking use): never.
    /// </summary>
    public static bool IsSupported() {
      return false;
    }
  }
}
