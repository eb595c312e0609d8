namespace SshClient {
// An RSA private key (modulus and private exponent); br adds the CRT values.
internal class bM : HostKeyIdentity {
  private readonly PublicKeyBlob modulus;
  private readonly PublicKeyBlob privateExponent;

  public bM(PublicKeyBlob modulus, PublicKeyBlob privateExponent) {
    this.modulus = modulus;
    this.privateExponent = privateExponent;
  }

  // The modulus n.
  public PublicKeyBlob t() {
    return modulus;
  }

  // The private exponent d.
  public PublicKeyBlob z() {
    return privateExponent;
  }

  protected override byte[][] Parts() {
    return new byte[][] { Bytes(modulus), Bytes(privateExponent) };
  }
}
}
