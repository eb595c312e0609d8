namespace SshClient {
// A DSA public key.
internal sealed class bG : HostKeyIdentity {
  private readonly PublicKeyBlob y;
  private readonly bi domain;

  public bG(PublicKeyBlob y, bi domain) {
    this.y = y;
    this.domain = domain;
  }

  // The public value y.
  public PublicKeyBlob Rp() {
    return y;
  }

  // The domain parameters.
  public bi Rh() {
    return domain;
  }

  protected override byte[][] Parts() {
    return new byte[][] { Bytes(y), Bytes(domain.RD()), Bytes(domain.RX()), Bytes(domain.Ru()) };
  }
}
}
