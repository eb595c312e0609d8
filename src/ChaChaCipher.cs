using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace SshClient {
// The ChaCha20 stream cipher with a 64-bit nonce and 64-bit block counter, as
// chacha20-poly1305@openssh.com uses it.
internal sealed class ChaChaCipher {
  private ChaChaEngine engine = new ChaChaEngine();

  public void Reset() {
    engine = new ChaChaEngine();
  }

  // key (32 bytes), nonce (big-endian, zero-extended on the left to 8 bytes), and the block to
  // start from.
  public void Init(byte[] key, byte[] nonce, int counter) {
    byte[] iv = new byte[8];
    Array.Copy(nonce, 0, iv, 8 - nonce.Length, nonce.Length);
    engine.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
    byte[] block = new byte[64];
    for (int i = 0; i < counter; i++) engine.ProcessBytes(block, 0, 64, block, 0);
  }

  // XORs the key stream into data in place.
  public void Process(byte[] data) {
    engine.ProcessBytes(data, 0, data.Length, data, 0);
  }
}
}
