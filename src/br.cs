namespace SshClient {
// An RSA private key with its public exponent and CRT values.
internal sealed class br : bM {
  private readonly PublicKeyBlob publicExponent;
  private readonly PublicKeyBlob p;
  private readonly PublicKeyBlob q;
  private readonly PublicKeyBlob dp;
  private readonly PublicKeyBlob dq;
  private readonly PublicKeyBlob inverseQ;

  public br(PublicKeyBlob modulus, PublicKeyBlob privateExponent, PublicKeyBlob publicExponent, PublicKeyBlob p, PublicKeyBlob q, PublicKeyBlob dp, PublicKeyBlob dq, PublicKeyBlob inverseQ) : base(modulus, privateExponent) {
    this.publicExponent = publicExponent;
    this.p = p;
    this.q = q;
    this.dp = dp;
    this.dq = dq;
    this.inverseQ = inverseQ;
  }

  // The public exponent e.
  public PublicKeyBlob RG() {
    return publicExponent;
  }

  // The prime p.
  public PublicKeyBlob RR() {
    return p;
  }

  // The prime q.
  public PublicKeyBlob RM() {
    return q;
  }

  // d mod (p - 1).
  public PublicKeyBlob RI() {
    return dp;
  }

  // d mod (q - 1).
  public PublicKeyBlob RB() {
    return dq;
  }

  // q^-1 mod p.
  public PublicKeyBlob Rl() {
    return inverseQ;
  }
}
}
