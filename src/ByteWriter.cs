using System;
using System.Text;

namespace SshClient {
// A growable byte buffer.
internal sealed class ByteWriter {
  private byte[] data = new byte[64];
  private int length;

  // Appends count bytes of buffer from offset.
  public void H(byte[] buffer, int offset, int count) {
    if (length + count > data.Length) Array.Resize(ref data, Math.Max(data.Length * 2, length + count));
    Array.Copy(buffer, offset, data, length, count);
    length += count;
  }

  // The bytes written so far.
  public byte[] c() {
    byte[] bytes = new byte[length];
    Array.Copy(data, bytes, length);
    return bytes;
  }

  public void Write(byte[] bytes) {
    H(bytes, 0, bytes.Length);
  }

  public void d(byte value) {
    H(new byte[] { value }, 0, 1);
  }

  // Appends text as UTF-8.
  public void P(string text) {
    Write(Encoding.UTF8.GetBytes(text));
  }

  // Replaces the contents with bytes.
  public void c(byte[] bytes) {
    b();
    Write(bytes);
  }

  public int Length() {
    return length;
  }

  public byte ByteAt(int index) {
    if (index >= length) throw new IndexOutOfRangeException();
    return data[index];
  }

  // Clears the buffer.
  public void b() {
    length = 0;
  }

  // Removes count bytes from offset; the bytes after them move up.
  public void r(int offset, int count) {
    Array.Copy(data, offset + count, data, offset, length - offset - count);
    length -= count;
  }

  // The index of the first occurrence of pattern, or -1.
  public int r(byte[] pattern) {
    for (int start = 0; start + pattern.Length <= length; start++) {
      int i = 0;
      while (i < pattern.Length && data[start + i] == pattern[i]) i++;
      if (i == pattern.Length) return start;
    }
    return -1;
  }

  // The bytes from start up to, not including, end.
  public byte[] U(int start, int end) {
    byte[] bytes = new byte[end - start];
    Array.Copy(data, start, bytes, 0, end - start);
    return bytes;
  }

  // True when data ends with suffix, as output ends with a prompt.
  public static bool F(byte[] data, byte[] suffix) {
    if (suffix.Length > data.Length) return false;
    int offset = data.Length - suffix.Length;
    for (int i = 0; i < suffix.Length; i++) {
      if (data[offset + i] != suffix[i]) return false;
    }
    return true;
  }

  public static bool AreEqual(byte[] a, byte[] b) {
    if (a == null || b == null) return a == b;
    if (a.Length != b.Length) return false;
    for (int i = 0; i < a.Length; i++) {
      if (a[i] != b[i]) return false;
    }
    return true;
  }

  // Other names of the members above.
  public void E(byte[] bytes) { Write(bytes); }
  public int J() { return Length(); }
  // The bytes as text, one char per byte.
  public string E() { return ArrayHelper.jI(c()); }
  public byte T(int index) { return ByteAt(index); }
  public static bool i(byte[] a, byte[] b) { return AreEqual(a, b); }
}
}
