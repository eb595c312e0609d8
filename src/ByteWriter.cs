using System;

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
}
}
