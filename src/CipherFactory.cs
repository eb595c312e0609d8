using System;
using System.Security.Cryptography;

namespace SshClient {
// Creates the crypto primitives the engines use.
internal static class CipherFactory {
  private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

  // count random bytes
  public static byte[] S(int count) {
    byte[] bytes = new byte[count];
    random.GetBytes(bytes);
    return bytes;
  }

  // A symmetric algorithm by name ("AES", "3DES", ...).
  public static SymmetricAlgorithm b(string name) {
    return SymmetricAlgorithm.Create(name);
  }

  // Sets the cipher mode.
  public static void E(SymmetricAlgorithm algorithm, CipherMode mode) {
    algorithm.Mode = mode;
  }

  // Sets the key size in bits.
  public static void o(SymmetricAlgorithm algorithm, int keySize) {
    algorithm.KeySize = keySize;
  }
}
}
