using System;
using System.Security.Cryptography;

namespace SshClient {
// Signing with a key that stays on a PKCS#11 token. PKCS#11 is not part of this build: creating
// and releasing do nothing, and every other call throws.
internal sealed class KeyBlobSigner {
  public KeyBlobSigner(object library, object settings) {
  }

  // Opens the token session of the certificate's key.
  public void i(CertificateData certificate) {
    throw NotAvailable();
  }

  // Whether a token session is open.
  public bool U() {
    return false;
  }

  // Logs out of the token.
  public void V() {
  }

  // Closes the token session.
  public void m() {
  }

  // The signing mechanism.
  public void P(int mechanism) {
    throw NotAvailable();
  }

  // The data to sign.
  public void F(byte[] data) {
    throw NotAvailable();
  }

  // Signs.
  public void g() {
    throw NotAvailable();
  }

  // The signature.
  public byte[] c() {
    throw NotAvailable();
  }

  private static Exception NotAvailable() {
    return new CryptographicException("PKCS#11 keys are not supported on this platform.");
  }
}
}
