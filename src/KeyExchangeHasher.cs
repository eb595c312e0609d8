using System;

namespace SshClient {
// The Diffie-Hellman shared secret of the FIPS path.
internal static class KeyExchangeHasher {
  // K = peer^x mod p, as a big-endian magnitude (ours and g are not needed for it).
  public static byte[] b(PublicKeyBlob peer, PublicKeyBlob mine, PublicKeyBlob x, PublicKeyBlob p, PublicKeyBlob g) {
    return peer.ModPow(x, p).ToByteArray();
  }
}
}
