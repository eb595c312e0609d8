using System;
using System.Security.Cryptography;

namespace SshClient {
// The exchange hash computed by a native FIPS module that keeps the shared secret to itself.
// FIPS mode is never on here, so there is no such module.
internal static class NativeKexHash {
  public static byte[] Compute(PublicKeyBlob peer, PublicKeyBlob mine, PublicKeyBlob x, PublicKeyBlob p, PublicKeyBlob g, KexHashMode mode, string hashName, byte[] data, byte[] suffix) {
    throw new CryptographicException("The native FIPS exchange hash is not available.");
  }
}
}
