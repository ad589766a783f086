using System.Security.Cryptography;

namespace Iot.Messaging {
  internal static class SecureRandom {
    private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

    /// <summary>
    /// count random bytes (WebSocket keys and frame masks).
    /// </summary>
    public static byte[] GetBytes(int count) {
      byte[] data = new byte[count];
      lock (random) random.GetBytes(data);
      return data;
    }
  }
}
