namespace SshClient {
// DSA domain parameters.
internal sealed class bi {
  private readonly PublicKeyBlob p;
  private readonly PublicKeyBlob q;
  private readonly PublicKeyBlob g;

  public bi(PublicKeyBlob p, PublicKeyBlob q, PublicKeyBlob g) {
    this.p = p;
    this.q = q;
    this.g = g;
  }

  // The prime p.
  public PublicKeyBlob RD() {
    return p;
  }

  // The generator g.
  public PublicKeyBlob Ru() {
    return g;
  }

  // The subprime q.
  public PublicKeyBlob RX() {
    return q;
  }
}
}
