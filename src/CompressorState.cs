using System;
using System.Threading.Tasks;
using Org.BouncyCastle.Utilities.Zlib;

namespace SshClient {
// The outgoing zlib stream: raw deflate data (the transport writes the 2-byte zlib header
// itself), each block of input ended with a sync flush so that the peer can inflate every
// packet on its own.
internal sealed class CompressorState {
  private readonly ZStream stream = new ZStream();

  public CompressorState() {
    stream.deflateInit(JZlib.Z_DEFAULT_COMPRESSION, true);
  }

  // Starts a new block of input; the stream keeps its state across blocks.
  public void ResetBlock() {
  }

  // The input of the block.
  public void SetInput(byte[] data, int offset, int count) {
    stream.next_in = data;
    stream.next_in_index = offset;
    stream.avail_in = count;
  }

  // Called before each DeflateAsync; nothing to prepare.
  public void BeginDeflate() {
  }

  // Deflates the block's input with a sync flush into buffer; returns the bytes written.
  public Task<int> DeflateAsync(byte[] buffer, int offset, int count) {
    stream.next_out = buffer;
    stream.next_out_index = offset;
    stream.avail_out = count;
    int result = stream.deflate(JZlib.Z_SYNC_FLUSH);
    if (result != JZlib.Z_OK && result != JZlib.Z_BUF_ERROR) throw new SshException(1016, "Compression failed: " + stream.msg);
    return Task.FromResult(count - stream.avail_out);
  }

  // Whether all input is taken and flushed (the last deflate left room in its buffer).
  public bool IsBlockDone() {
    return stream.avail_in == 0 && stream.avail_out != 0;
  }

  // Ends the block: the sync flush was written by DeflateAsync, so nothing is left to write.
  public int FinishBlock(byte[] buffer, int offset, int count) {
    return 0;
  }
}
}
