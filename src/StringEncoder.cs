using System.Text;

namespace SshClient {
// Text to bytes and back in a named charset, for the components' string faces of byte
// properties and event fields. Null stays null.
internal static class StringEncoder {
  public static byte[] o(string text, string charset) {
    return text == null ? null : Encoding.GetEncoding(charset).GetBytes(text);
  }

  public static string r(byte[] data, string charset) {
    return data == null ? null : Encoding.GetEncoding(charset).GetString(data);
  }

  public static string q(byte[] data, string charset) {
    return r(data, charset);
  }
}
}
