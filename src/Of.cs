namespace SshClient {
// An EdDSA public key, held as a DhKeyPair.
internal sealed class Of : HostKeyIdentity {
  private readonly DhKeyPair keyPair;

  public Of(DhKeyPair keyPair) {
    this.keyPair = keyPair;
  }

  // The key as a DhKeyPair (what signing and verifying take).
  internal DhKeyPair KeyPair {
    get { return keyPair; }
  }

  protected override byte[][] Parts() {
    return new byte[][] { new byte[] { (byte)keyPair.cax }, keyPair.caw };
  }
}
}
