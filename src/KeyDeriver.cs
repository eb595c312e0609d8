using System.Security.Cryptography;
using System.Text;

namespace SshClient {
  /// <summary>
  /// Turns the password of SshSession's file encryption into an AES key and IV. The derivation
  /// the original used stands in no file; this one is OpenSSL's EVP_BytesToKey with SHA-256 and
  /// no salt: D1 = H(password), Di = H(Di-1 || password), key then IV taken from D1 D2 ...
  /// </summary>
  internal sealed class KeyDeriver {
    private byte[] password = new byte[0];

    public void x(string password) {
      this.password = Encoding.UTF8.GetBytes(password);
    }

    // rounds: extra hashes of each block (EVP_BytesToKey's count - 1). The flag is not used by
    // this derivation.
    public void r(int rounds, byte[] key, byte[] iv, bool flag) {
      byte[] derived = new byte[key.Length + iv.Length];
      byte[] block = new byte[0];
      int filled = 0;
      using (SHA256 sha = SHA256.Create()) {
        while (filled < derived.Length) {
          byte[] input = new byte[block.Length + password.Length];
          System.Array.Copy(block, 0, input, 0, block.Length);
          System.Array.Copy(password, 0, input, block.Length, password.Length);
          block = sha.ComputeHash(input);
          for (int i = 0; i < rounds; i++) block = sha.ComputeHash(block);
          int n = System.Math.Min(block.Length, derived.Length - filled);
          System.Array.Copy(block, 0, derived, filled, n);
          filled += n;
        }
      }
      System.Array.Copy(derived, 0, key, 0, key.Length);
      System.Array.Copy(derived, key.Length, iv, 0, iv.Length);
    }
  }
}
