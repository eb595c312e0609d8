using System.Security.Cryptography;

namespace SshClient {
// Base of the project's own symmetric algorithms.
internal abstract class CipherAlgorithmBase : SymmetricAlgorithm {
  // Sets the key.
  protected void D(byte[] key) {
    KeyValue = key;
  }

  // Sets the IV.
  protected void BD(byte[] iv) {
    IVValue = iv;
  }
}
}
