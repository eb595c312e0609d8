using System.IO;
using System.Security.Cryptography;

namespace SshClient {
  /// <summary>
  /// The data of an upload read through a cipher: reading yields the encrypted bytes of the
  /// stream it wraps, the final (padded) block at its end.
  /// </summary>
  internal sealed class EncryptingStream : StreamHandle {
    public EncryptingStream(IDataStream source, ICryptoTransform transform)
      : base(new CryptoStream(new DataStreamAdapter(source), transform, CryptoStreamMode.Read)) {
    }
  }

  /// <summary>
  /// The destination of a download written through a cipher: the bytes written are decrypted
  /// into the stream it wraps; closing it writes the final block and closes that stream.
  /// </summary>
  internal sealed class DecryptingStream : StreamHandle {
    public DecryptingStream(IDataStream destination, ICryptoTransform transform)
      : base(new CryptoStream(new DataStreamAdapter(destination), transform, CryptoStreamMode.Write)) {
    }
  }

  /// <summary>An IDataStream as a System.IO.Stream, so a CryptoStream can wrap it.</summary>
  internal sealed class DataStreamAdapter : Stream {
    private readonly IDataStream inner;

    public DataStreamAdapter(IDataStream inner) {
      this.inner = inner;
    }

    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override long Length { get { throw new System.NotSupportedException(); } }
    public override long Position {
      get { throw new System.NotSupportedException(); }
      set { throw new System.NotSupportedException(); }
    }

    public override int Read(byte[] buffer, int offset, int count) {
      return TaskRunner.W(inner.ReadAsync(buffer, offset, count));
    }

    public override void Write(byte[] buffer, int offset, int count) {
      TaskRunner.W(inner.c(buffer, offset, count));
    }

    public override void Flush() {
      TaskRunner.W(inner.FlushAsync());
    }

    public override long Seek(long offset, SeekOrigin origin) {
      throw new System.NotSupportedException();
    }

    public override void SetLength(long value) {
      throw new System.NotSupportedException();
    }

    protected override void Dispose(bool disposing) {
      if (disposing) inner.Close();
      base.Dispose(disposing);
    }
  }
}
