using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SshClient {
// Byte-array and string helpers shared by the engines.
internal static class ArrayHelper {
  // ISO-8859-1 maps each char 0-255 to one byte and back, so binary data survives a trip through
  // a string (terminal modes, SCP lines).
  private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

  // IsNullOrEmpty
  public static bool jQ(string value) {
    return value == null || value.Length == 0;
  }

  public static bool IsNullOrEmpty(string value) { return jQ(value); }

  public static bool IsEmpty(string value) { return jQ(value); }

  // Equals, ignoring case.
  public static bool WQ(string first, string second) {
    return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
  }

  // True when the list holds the value (ignoring case).
  public static bool WJ(string[] list, string value) {
    for (int i = 0; i < list.Length; i++) {
      if (WQ(list[i], value)) return true;
    }
    return false;
  }

  // Substring from begin up to (not including) end.
  public static string a(string value, int begin, int end) {
    return value.Substring(begin, end - begin);
  }

  public static string SubstringRange(string value, int begin, int end) { return a(value, begin, end); }

  // Substring from begin to the end.
  public static string WU(string value, int begin) {
    return value.Substring(begin);
  }

  public static string SubstringFrom(string value, int begin) { return WU(value, begin); }

  // Lower-case hex text of a number (a SOCKS IPv6 address byte).
  public static string a(int value) {
    return value.ToString("x");
  }

  // The value with surrounding white space removed.
  public static string L(string value) {
    return value.Trim();
  }

  // A registry key name as it is listed.
  public static string KeyName(string value) {
    return value;
  }

  // The value left-padded with '0' to at least width characters.
  public static string J(int width, string value) {
    return value.PadLeft(width, '0');
  }

  // Splits text at each separator. trim trims every part; keepEmpty keeps empty parts, so ","
  // gives two empty parts and a list that is never empty.
  public static string[] F(string text, string separator, bool trim, bool keepEmpty) {
    string[] parts = text.Split(new string[] { separator }, StringSplitOptions.None);
    List<string> result = new List<string>(parts.Length);
    foreach (string part in parts) {
      string item = trim ? part.Trim() : part;
      if (keepEmpty || item.Length > 0) result.Add(item);
    }
    return result.ToArray();
  }

  public static string[] Split(string text, string separator, bool trim, bool keepEmpty) { return F(text, separator, trim, keepEmpty); }

  // Splits text at each separator, keeping empty parts.
  public static string[] U(string text, string separator, bool trim) {
    return F(text, separator, trim, true);
  }

  // Splits text at each separator, parts as they are.
  public static string[] Wd(string text, string separator) {
    return F(text, separator, false, true);
  }

  public static string[] Split(string text, string separator) { return Wd(text, separator); }

  // Joins the values with the separator between them.
  public static string WA(string separator, string[] values) {
    return string.Join(separator, values);
  }

  public static string Ws(string[] values, string separator) { return WA(separator, values); }

  public static string Join(string[] values, string separator) { return WA(separator, values); }

  // Joins count values from start.
  public static string Join(string separator, string[] values, int start, int count) {
    return string.Join(separator, values, start, count);
  }

  // UTF-8 bytes of the text.
  public static byte[] jw(string text) {
    return Encoding.UTF8.GetBytes(text);
  }

  public static byte[] jV(string text) { return jw(text); }

  public static byte[] ToBytes(string text) { return jw(text); }

  // UTF-8 text of the bytes.
  public static string jC(byte[] data) {
    return Encoding.UTF8.GetString(data);
  }

  public static string jF(byte[] data) { return jC(data); }

  public static string jt(byte[] data) { return jC(data); }

  // UTF-8 text of length bytes at offset.
  public static string jt(byte[] data, int offset, int length) {
    return Encoding.UTF8.GetString(data, offset, length);
  }

  // One byte per char (ISO-8859-1).
  public static byte[] jb(string text) {
    return Latin1.GetBytes(text);
  }

  // One char per byte (ISO-8859-1).
  public static string jI(byte[] data) {
    return Latin1.GetString(data);
  }

  // Bytes of the text in the named charset.
  public static byte[] We(string text, string charset) {
    return Encoding.GetEncoding(charset).GetBytes(text);
  }

  public static byte[] ToBytes(string text, string charset) { return We(text, charset); }

  // Text of the bytes in the named charset.
  public static string Wp(byte[] data, string charset) {
    return Encoding.GetEncoding(charset).GetString(data);
  }

  // Parses a decimal number.
  public static long jx(string text) {
    return long.Parse(text);
  }

  // Parses a number in the given radix (10 or 16).
  public static long Wx(string text, int radix) {
    return Convert.ToInt64(text, radix);
  }

  // Big-endian unsigned value of length bytes (at most 8) at offset.
  public static long jY(byte[] data, int offset, int length) {
    long value = 0;
    for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
    return value;
  }

  public static int ReadInt(byte[] data, int offset, int length) { return (int)jY(data, offset, length); }

  // Big-endian 32-bit value at offset.
  public static int ReadInt32(byte[] data, int offset) { return ReadInt(data, offset, 4); }

  public static int WG(byte[] data, int offset) { return ReadInt32(data, offset); }

  // A value as 8 big-endian bytes.
  public static byte[] jn(long value) {
    byte[] bytes = new byte[8];
    for (int i = 7; i >= 0; i--) { bytes[i] = (byte)value; value >>= 8; }
    return bytes;
  }

  public static byte[] ToUInt64Bytes(long value) { return jn(value); }

  // Writes the low length bytes of value big-endian into output at offset.
  public static void WriteUInt(long value, byte[] output, int offset, int length) {
    for (int i = length - 1; i >= 0; i--) { output[offset + i] = (byte)value; value >>= 8; }
  }

  // The low count bytes of value, big-endian.
  public static byte[] T(long value, int count) {
    byte[] bytes = new byte[count];
    WriteUInt(value, bytes, 0, count);
    return bytes;
  }

  // A value as 4 big-endian bytes.
  public static byte[] IntToBytes(long value) { return T(value, 4); }

  public static byte[] IntToBigEndian(long value) { return IntToBytes(value); }

  public static byte[] ToUInt32Bytes(long value) { return IntToBytes(value); }

  public static byte[] EncodeUInt32(long value) { return IntToBytes(value); }

  // value rounded up to a multiple of size.
  public static int RoundUp(int value, int size) {
    return (value + size - 1) / size * size;
  }

  // Hex text of the low count bytes of value.
  public static string m(long value, int count, bool upperCase) {
    return value.ToString(upperCase ? "X" + (count * 2) : "x" + (count * 2));
  }

  // length bytes of data from offset, as a new array.
  public static byte[] L(byte[] data, int offset, int length) {
    byte[] result = new byte[length];
    Array.Copy(data, offset, result, 0, length);
    return result;
  }

  public static byte[] Slice(byte[] data, int offset, int length) { return L(data, offset, length); }

  public static byte[] SubArray(byte[] data, int offset, int length) { return L(data, offset, length); }

  public static byte[] q(byte[] data, int offset, int length) { return L(data, offset, length); }

  // A copy of the bytes.
  public static byte[] d(byte[] data) {
    return (byte[])data.Clone();
  }

  // True when both arrays hold the same bytes.
  public static bool V(byte[] first, byte[] second) {
    if (first.Length != second.Length) return false;
    for (int i = 0; i < first.Length; i++) {
      if (first[i] != second[i]) return false;
    }
    return true;
  }

  public static bool i(byte[] first, byte[] second) { return V(first, second); }

  // True when the bytes are not plain text (a control byte other than tab, CR, LF, or a byte
  // above 126).
  public static bool jp(byte[] data) {
    foreach (byte b in data) {
      if ((b < 32 && b != 9 && b != 10 && b != 13) || b > 126) return true;
    }
    return false;
  }

  // Lower-case hex text of the bytes; null for null.
  public static string jR(byte[] data) {
    if (data == null) return null;
    StringBuilder text = new StringBuilder(data.Length * 2);
    foreach (byte b in data) text.Append(b.ToString("x2"));
    return text.ToString();
  }

  public static string ToHex(byte[] data) { return jR(data); }

  // Bytes of hex text.
  public static byte[] jK(string text) {
    byte[] result = new byte[text.Length / 2];
    for (int i = 0; i < result.Length; i++) result[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
    return result;
  }

  public static byte[] FromHex(string text) { return jK(text); }

  // Base64 text (as bytes) of the data; lineBreaks adds a CRLF every 76 chars.
  public static byte[] W(byte[] data, bool lineBreaks) {
    return jb(Convert.ToBase64String(data, lineBreaks ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None));
  }

  // Base64 text (as bytes) with line breaks.
  public static byte[] V(byte[] data) {
    return W(data, true);
  }

  // Bytes of base64 text given as bytes.
  public static byte[] F(byte[] text) {
    return b(jI(text));
  }

  // Bytes of base64 text.
  public static byte[] b(string text) {
    return Convert.FromBase64String(text);
  }

  // Encodes bytes as text bytes: format 8 is hex, others base64.
  public static byte[] x(int format, byte[] data) {
    return format == 8 ? jb(jR(data)) : W(data, false);
  }

  // Decodes text bytes written by x(format, ...).
  public static byte[] d(int format, byte[] text) {
    return format == 8 ? jK(jI(text)) : F(text);
  }

  // Armored text (as bytes): a BEGIN line, base64 lines of 64 chars, an END line. Four dashes
  // give the SSH2 public-key style "---- BEGIN label ----", five the PEM style.
  public static byte[] o(byte[] data, string label, int dashes) {
    string dash = new string('-', dashes);
    string space = dashes < 5 ? " " : "";
    string body = Convert.ToBase64String(data);
    StringBuilder text = new StringBuilder();
    text.Append(dash + space + "BEGIN " + label + space + dash + "\r\n");
    for (int i = 0; i < body.Length; i += 64) text.Append(body.Substring(i, Math.Min(64, body.Length - i)) + "\r\n");
    text.Append(dash + space + "END " + label + space + dash + "\r\n");
    return jb(text.ToString());
  }

  public static byte[] ToPem(byte[] data, string label) { return o(data, label, 5); }

  // Current time in seconds since 1970-01-01 UTC.
  public static long d() {
    return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
  }

  // Current time in milliseconds since 1970-01-01 UTC.
  public static double Now() {
    return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
  }

  // The value without its fraction.
  public static double Truncate(double value) {
    return Math.Truncate(value);
  }

  // Sleeps the current thread for ms milliseconds (0 yields).
  public static void sleep(int ms) {
    Thread.Sleep(ms);
  }
}
}
