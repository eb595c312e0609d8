using System.IO;
using System.Threading.Tasks;

namespace SshClient {
// A System.IO.Stream as transfer data: the components cast the stream they are given
// ("(StreamHandle) uploadStream"). The async engines use it as an IDataStream; the sync Sshplex SCP
// channel (ScpSession) calls the sync members Ms, MQ, up, uw and uC.
internal class StreamHandle : IDataStream {
  internal Stream t;

  protected StreamHandle() {
  }

  public StreamHandle(Stream stream) {
    t = stream;
  }

  public static explicit operator StreamHandle(Stream stream) {
    return stream == null ? null : new StreamHandle(stream);
  }

  public Task<int> ReadAsync(byte[] buffer, int offset, int count) {
    return t.ReadAsync(buffer, offset, count);
  }

  public Task c(byte[] buffer, int offset, int count) {
    return t.WriteAsync(buffer, offset, count);
  }

  public Task FlushAsync() {
    return t.FlushAsync();
  }

  // Sync read: up to count bytes into buffer at offset; 0 at the end.
  public int Ms(byte[] buffer, int offset, int count) {
    return t.Read(buffer, offset, count);
  }

  // Sync write.
  public void MQ(byte[] buffer, int offset, int count) {
    t.Write(buffer, offset, count);
  }

  public void Write(byte[] bytes) {
    MQ(bytes, 0, bytes.Length);
  }

  // Sync flush.
  public void up() {
    t.Flush();
  }

  public void Close() {
    t.Close();
  }

  public long GetLength() {
    return t.Length - t.Position;
  }

  public void Skip(long count) {
    if (t.CanSeek) {
      t.Seek(count, SeekOrigin.Current);
      return;
    }
    byte[] buffer = new byte[8192];
    while (count > 0) {
      int read = t.Read(buffer, 0, (int) System.Math.Min(count, buffer.Length));
      if (read <= 0) throw new EndOfStreamException();
      count -= read;
    }
  }

  // Other names of the members above.
  public Task<int> W(byte[] buffer, int offset, int count) { return ReadAsync(buffer, offset, count); }
  public void lG(byte[] bytes) { Write(bytes); }
  public Task V() { return FlushAsync(); }
  public void Bz() { Close(); }
  public void uw() { Close(); }
  public long lR() { return GetLength(); }
  public long uC() { return GetLength(); }
  public void lB(long count) { Skip(count); }
}
}
