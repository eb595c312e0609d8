using System;

namespace SshClient {
// A public or private key of a CertificateData (the RSA, DSA, EC and EdDSA key classes derive
// from it); two keys are equal when they are of the same class with the same numbers.
internal abstract class HostKeyIdentity {
  // The numbers that make up the key.
  protected abstract byte[][] Parts();

  public override bool Equals(object other) {
    HostKeyIdentity key = other as HostKeyIdentity;
    if (key == null || key.GetType() != GetType()) return false;
    byte[][] mine = Parts();
    byte[][] theirs = key.Parts();
    if (mine.Length != theirs.Length) return false;
    for (int i = 0; i < mine.Length; i++) {
      if (mine[i] == null || theirs[i] == null) {
        if (mine[i] != theirs[i]) return false;
        continue;
      }
      if (mine[i].Length != theirs[i].Length) return false;
      for (int j = 0; j < mine[i].Length; j++) if (mine[i][j] != theirs[i][j]) return false;
    }
    return true;
  }

  public override int GetHashCode() {
    int hash = GetType().GetHashCode();
    foreach (byte[] part in Parts()) {
      if (part == null) continue;
      foreach (byte b in part) hash = hash * 31 + b;
    }
    return hash;
  }

  protected static byte[] Bytes(PublicKeyBlob value) {
    return value == null ? null : value.ToByteArray();
  }
}
}
