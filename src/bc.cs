namespace SshClient {
// An RSA public key.
internal sealed class bc : HostKeyIdentity {
  private readonly PublicKeyBlob modulus;
  private readonly PublicKeyBlob exponent;

  public bc(PublicKeyBlob modulus, PublicKeyBlob exponent) {
    this.modulus = modulus;
    this.exponent = exponent;
  }

  // The modulus n.
  public PublicKeyBlob t() {
    return modulus;
  }

  // The public exponent e.
  public PublicKeyBlob j() {
    return exponent;
  }

  protected override byte[][] Parts() {
    return new byte[][] { Bytes(modulus), Bytes(exponent) };
  }
}
}
