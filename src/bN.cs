namespace SshClient {
// An ECDSA private key (with its public point), held as a DhKeyPair.
internal sealed class bN : HostKeyIdentity {
  private readonly DhKeyPair keyPair;

  public bN(DhKeyPair keyPair) {
    this.keyPair = keyPair;
  }

  // The key as a DhKeyPair (what signing and verifying take).
  internal DhKeyPair KeyPair {
    get { return keyPair; }
  }

  protected override byte[][] Parts() {
    return new byte[][] { new byte[] { (byte)keyPair.cax }, keyPair.caw, keyPair.PrivateKey };
  }
}
}
