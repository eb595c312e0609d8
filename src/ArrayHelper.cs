using System;
using System.Text;

namespace SshClient {
// Byte-array and string helpers shared by the engines.
internal static class ArrayHelper {
  // IsNullOrEmpty
  public static bool jQ(string value) {
    return value == null || value.Length == 0;
  }

  // Substring from begin up to (not including) end.
  public static string a(string value, int begin, int end) {
    return value.Substring(begin, end - begin);
  }

  // Substring from begin to the end.
  public static string WU(string value, int begin) {
    return value.Substring(begin);
  }

  // Big-endian unsigned value of length bytes (at most 8) at offset.
  public static long jY(byte[] data, int offset, int length) {
    long value = 0;
    for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
    return value;
  }

  // A value as 8 big-endian bytes.
  public static byte[] jn(long value) {
    byte[] bytes = new byte[8];
    for (int i = 7; i >= 0; i--) { bytes[i] = (byte)value; value >>= 8; }
    return bytes;
  }

  // Lower-case hex text of the bytes; null for null.
  public static string jR(byte[] data) {
    if (data == null) return null;
    StringBuilder text = new StringBuilder(data.Length * 2);
    foreach (byte b in data) text.Append(b.ToString("x2"));
    return text.ToString();
  }
}
}
