using System;
using System.Security.Cryptography;
using System.Text;

namespace SshClient {
// The SSH data buffer (RFC 4251 section 5), for SSH messages and SFTP packets alike. Writes append
// at the end; reads start at position 0 and move the position. uint32 and uint64 are big-endian, a
// string is a uint32 length followed by its bytes. An mpint goes through WriteBlob as bytes the
// caller already made two's complement and minimal (PublicKeyBlob.b()).
internal class SftpPacket {
  private byte[] data;
  private int length;
  private int position;

  public SftpPacket() {
    data = new byte[256];
  }

  // A copy of bytes, read from the start.
  public SftpPacket(byte[] bytes) : this(bytes, 0, bytes.Length) {
  }

  // A copy of count bytes of buffer from offset, read from the start.
  public SftpPacket(byte[] buffer, int offset, int count) {
    data = new byte[count];
    Array.Copy(buffer, offset, data, 0, count);
    length = count;
  }

  private void Reserve(int count) {
    if (length + count > data.Length) Array.Resize(ref data, Math.Max(data.Length * 2, length + count));
  }

  // ---- Writes ----

  public void WriteByte(int value) {
    Reserve(1);
    data[length++] = (byte) value;
  }

  public void ro(bool value) {
    WriteByte(value ? 1 : 0);
  }

  public void WriteUInt32(int value) {
    Reserve(4);
    data[length++] = (byte) (value >> 24);
    data[length++] = (byte) (value >> 16);
    data[length++] = (byte) (value >> 8);
    data[length++] = (byte) value;
  }

  public void WriteUInt64(long value) {
    WriteUInt32((int) (value >> 32));
    WriteUInt32((int) value);
  }

  // Bytes as they are, with no length.
  public void WriteRaw(byte[] bytes, int offset, int count) {
    Reserve(count);
    Array.Copy(bytes, offset, data, length, count);
    length += count;
  }

  public void WriteRaw(byte[] bytes) {
    WriteRaw(bytes, 0, bytes.Length);
  }

  // A string of bytes: uint32 length, then the bytes.
  public void WriteBlob(byte[] bytes, int offset, int count) {
    WriteUInt32(count);
    WriteRaw(bytes, offset, count);
  }

  public void WriteBlob(byte[] bytes) {
    WriteBlob(bytes, 0, bytes.Length);
  }

  // A string of text in the named charset ("UTF-8", "US-ASCII"...).
  public void WriteString(string text, string charset) {
    WriteBlob(Encoding.GetEncoding(charset).GetBytes(text));
  }

  public void WriteString(string text) {
    WriteString(text, "UTF-8");
  }

  // count random bytes, as the KEXINIT cookie.
  public void rX(int count) {
    byte[] bytes = new byte[count];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
      random.GetBytes(bytes);
    }
    WriteRaw(bytes);
  }

  // Overwrites the uint32 at offset, as the length or request id of a packet already built.
  public void SetInt32(int offset, int value) {
    data[offset] = (byte) (value >> 24);
    data[offset + 1] = (byte) (value >> 16);
    data[offset + 2] = (byte) (value >> 8);
    data[offset + 3] = (byte) value;
  }

  // ---- Reads ----

  public byte ReadByte() {
    if (position >= length) throw new IndexOutOfRangeException();
    return data[position++];
  }

  public bool T() {
    return ReadByte() != 0;
  }

  public int ReadUInt32() {
    int value = GetInt32At(position);
    position += 4;
    return value;
  }

  public long ReadUInt64() {
    long high = (uint) ReadUInt32();
    return (high << 32) | (uint) ReadUInt32();
  }

  // count bytes as they are.
  public byte[] ReadBytes(int count) {
    if (count < 0 || position + count > length) throw new IndexOutOfRangeException();
    byte[] bytes = new byte[count];
    Array.Copy(data, position, bytes, 0, count);
    position += count;
    return bytes;
  }

  public byte[] ReadBlob() {
    return ReadBytes(ReadUInt32());
  }

  public string ReadString(string charset) {
    return Encoding.GetEncoding(charset).GetString(ReadBlob());
  }

  public string ReadString() {
    return ReadString("UTF-8");
  }

  // An unsigned big-endian number of count bytes.
  public long rj(int count) {
    long value = 0;
    foreach (byte part in ReadBytes(count)) value = (value << 8) | part;
    return value;
  }

  // Reads count bytes into buffer at offset.
  public void b(byte[] buffer, int offset, int count) {
    Array.Copy(ReadBytes(count), 0, buffer, offset, count);
  }

  // ---- Position, length, contents ----

  public int GetPosition() {
    return position;
  }

  public void L(int newPosition) {
    position = newPosition;
  }

  public void Reset() {
    L(0);
  }

  public int GetLength() {
    return length;
  }

  public int RemainingLength() {
    return length - position;
  }

  public byte GetByte(int offset) {
    if (offset >= length) throw new IndexOutOfRangeException();
    return data[offset];
  }

  public int GetInt32At(int offset) {
    if (offset + 4 > length) throw new IndexOutOfRangeException();
    return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
  }

  // count bytes from offset, as a new array.
  public byte[] H(int offset, int count) {
    byte[] bytes = new byte[count];
    Array.Copy(data, offset, bytes, 0, count);
    return bytes;
  }

  // The bytes from offset to the end, as the payload after the 5-byte packet header.
  public byte[] U(int offset) {
    return H(offset, length - offset);
  }

  public byte[] ToArray() {
    return H(0, length);
  }

  // The internal array; only its first GetLength() bytes are the data.
  public byte[] GetBuffer() {
    return data;
  }

  public void CopyTo(int offset, int count, byte[] destination, int destinationOffset) {
    Array.Copy(data, offset, destination, destinationOffset, count);
  }

  // The bytes as text, one character per byte, so positions match.
  public string GetText() {
    return Encoding.GetEncoding(28591).GetString(data, 0, length);
  }

  // ---- Other names of the members above ----

  public void rq(int value) { WriteByte(value); }
  public void rr(int value) { WriteByte(value); }
  public void AppendByte(int value) { WriteByte(value); }
  public void Z(int value) { WriteByte(value); }
  public void V(int value) { WriteByte(value); }
  public void rp(int value) { WriteUInt32(value); }
  public void WriteInt32(int value) { WriteUInt32(value); }
  public void WriteInt(int value) { WriteUInt32(value); }
  public void uX(int value) { WriteUInt32(value); }
  public void rY(int value) { WriteUInt32(value); }
  public void rb(long value) { WriteUInt64(value); }
  public void WriteInt64(long value) { WriteUInt64(value); }
  public void H(byte[] bytes) { WriteRaw(bytes); }
  public void WriteRange(byte[] bytes, int offset, int count) { WriteRaw(bytes, offset, count); }
  public void rU(byte[] bytes) { WriteBlob(bytes); }
  public void WriteBytes(byte[] bytes) { WriteBlob(bytes); }
  public void WriteBinary(byte[] bytes) { WriteBlob(bytes); }
  public void H(byte[] bytes, int offset, int count) { WriteBlob(bytes, offset, count); }
  public void WriteData(byte[] bytes, int offset, int count) { WriteBlob(bytes, offset, count); }
  public void WriteBytes(byte[] bytes, int offset, int count) { WriteBlob(bytes, offset, count); }
  public void E(string text, string charset) { WriteString(text, charset); }
  public void WriteEncoded(string text, string charset) { WriteString(text, charset); }
  public void rA(string text) { WriteString(text); }
  public void WriteAscii(string text) { WriteString(text); }
  public void c(int offset, int value) { SetInt32(offset, value); }
  public void WriteIntAt(int offset, int value) { SetInt32(offset, value); }

  public byte E() { return ReadByte(); }
  public byte k() { return ReadByte(); }
  public int pS() { return ReadUInt32(); }
  public int ReadInt32() { return ReadUInt32(); }
  public int ReadInt() { return ReadUInt32(); }
  public int i() { return ReadUInt32(); }
  public long pp() { return ReadUInt64(); }
  public long ReadInt64() { return ReadUInt64(); }
  public long ReadLong() { return ReadUInt64(); }
  public byte[] ri(int count) { return ReadBytes(count); }
  public byte[] pH() { return ReadBlob(); }
  public byte[] ReadBytes() { return ReadBlob(); }
  public byte[] ReadBinary() { return ReadBlob(); }
  public byte[] ReadHandle() { return ReadBlob(); }
  public byte[] EN() { return ReadBlob(); }
  public string rK(string charset) { return ReadString(charset); }
  public string pr() { return ReadString(); }

  public int r() { return GetPosition(); }
  public void U() { Reset(); }
  public int S() { return GetLength(); }
  public int Length() { return GetLength(); }
  public int b() { return RemainingLength(); }
  public byte r(int offset) { return GetByte(offset); }
  public byte ReadByteAt(int offset) { return GetByte(offset); }
  public int F(int offset) { return GetInt32At(offset); }
  public int ReadIntAt(int offset) { return GetInt32At(offset); }
  public int ReadInt32(int offset) { return GetInt32At(offset); }
  public byte[] F() { return ToArray(); }
  public byte[] V() { return ToArray(); }
}
}
