using System;
using Org.BouncyCastle.Utilities.Zlib;

namespace SshClient {
// The incoming zlib stream: raw deflate data (the transport checks and strips the 2-byte zlib
// header itself), inflated packet by packet.
internal sealed class DecompressorState {
  private readonly ZStream stream = new ZStream();
  private bool outputFull;

  public DecompressorState() {
    stream.inflateInit(true);
  }

  // The compressed data of one packet.
  public void SetInput(byte[] data, int offset, int count) {
    stream.next_in = data;
    stream.next_in_index = offset;
    stream.avail_in = count;
  }

  // Inflates into buffer; returns the bytes written.
  public int Inflate(byte[] buffer, int offset, int count) {
    stream.next_out = buffer;
    stream.next_out_index = offset;
    stream.avail_out = count;
    int result = stream.inflate(JZlib.Z_SYNC_FLUSH);
    if (result != JZlib.Z_OK && result != JZlib.Z_BUF_ERROR && result != JZlib.Z_STREAM_END) throw new SshException(1016, "Decompression failed: " + stream.msg);
    outputFull = stream.avail_out == 0;
    return count - stream.avail_out;
  }

  // Nonzero while input is left, or the last Inflate filled its buffer (more may follow).
  public int GetPending() {
    return stream.avail_in > 0 || outputFull ? Math.Max(stream.avail_in, 1) : 0;
  }
}
}
