namespace SshClient {
// A DSA private key.
internal sealed class bw : HostKeyIdentity {
  private readonly PublicKeyBlob x;
  private readonly bi domain;

  public bw(PublicKeyBlob x, bi domain) {
    this.x = x;
    this.domain = domain;
  }

  // The private value x.
  public PublicKeyBlob RY() {
    return x;
  }

  // The domain parameters.
  public bi Rh() {
    return domain;
  }

  protected override byte[][] Parts() {
    return new byte[][] { Bytes(x), Bytes(domain.RD()), Bytes(domain.RX()), Bytes(domain.Ru()) };
  }
}
}
