using System;
using System.Security.Cryptography;

namespace SshClient {
// The key agreement object CipherFactory.o("ecdh") gives: a curve (set with CipherFactory.K) and
// the key pair made for it (taken with CipherFactory.b).
internal sealed class EcdhAlgorithm : AsymmetricAlgorithm {
  private int curve;
  private DhKeyPair keyPair;

  // The curve (see DhKeyPair); setting it drops the key pair made for the old one.
  internal int Curve {
    get { return curve; }
    set { curve = value; keyPair = null; }
  }

  // The key pair, made on first use.
  internal DhKeyPair KeyPair {
    get {
      if (keyPair == null) keyPair = DhKeyPair.Generate(curve);
      return keyPair;
    }
  }
}
}
