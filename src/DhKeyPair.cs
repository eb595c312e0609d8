using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace SshClient {
// An elliptic-curve key (ECDH/ECDSA, EdDSA or X25519), public part and optional private part.
// Curves (cax): 0 P-256, 1 P-384, 2 P-521, 3 Ed25519, 4 Ed448, 5 X25519.
internal sealed class DhKeyPair {
  private static readonly SecureRandom random = new SecureRandom();

  // The curve.
  public int cax;

  // The public key: the SEC1 point for the NIST curves, the raw key bytes otherwise.
  public byte[] caw;

  // The private key: the big-endian scalar for the NIST curves, the raw key bytes otherwise;
  // null when only the public key is known.
  private byte[] privateKey;

  // A public key of the curve (a SEC1 point, or the raw key).
  public DhKeyPair(int curve, byte[] publicKey) {
    cax = curve;
    caw = publicKey;
  }

  internal DhKeyPair(int curve, byte[] publicKey, byte[] privateKey) {
    cax = curve;
    caw = publicKey;
    this.privateKey = privateKey;
  }

  // A new random key pair on the curve.
  internal static DhKeyPair Generate(int curve) {
    switch (curve) {
      case 3: {
        Ed25519PrivateKeyParameters key = new Ed25519PrivateKeyParameters(random);
        return new DhKeyPair(curve, key.GeneratePublicKey().GetEncoded(), key.GetEncoded());
      }
      case 4: {
        Ed448PrivateKeyParameters key = new Ed448PrivateKeyParameters(random);
        return new DhKeyPair(curve, key.GeneratePublicKey().GetEncoded(), key.GetEncoded());
      }
      case 5: {
        X25519PrivateKeyParameters key = new X25519PrivateKeyParameters(random);
        return new DhKeyPair(curve, key.GeneratePublicKey().GetEncoded(), key.GetEncoded());
      }
      default: {
        X9ECParameters domain = Curve(curve);
        BigInteger d = new BigInteger(domain.N.BitLength, random).Mod(domain.N.Subtract(BigInteger.One)).Add(BigInteger.One);
        return FromPrivate(curve, d.ToByteArrayUnsigned());
      }
    }
  }

  // The key pair of a NIST-curve private scalar, with its public point.
  internal static DhKeyPair FromPrivate(int curve, byte[] scalar) {
    X9ECParameters domain = Curve(curve);
    byte[] point = domain.G.Multiply(new BigInteger(1, scalar)).Normalize().GetEncoded(false);
    return new DhKeyPair(curve, point, scalar);
  }

  // The parameters of a NIST curve (0, 1 or 2).
  internal static X9ECParameters Curve(int curve) {
    switch (curve) {
      case 0: return NistNamedCurves.GetByName("P-256");
      case 1: return NistNamedCurves.GetByName("P-384");
      case 2: return NistNamedCurves.GetByName("P-521");
      default: throw new ArgumentException("Not a NIST curve: " + curve);
    }
  }

  internal static ECDomainParameters Domain(int curve) {
    X9ECParameters parameters = Curve(curve);
    return new ECDomainParameters(parameters.Curve, parameters.G, parameters.N, parameters.H, parameters.GetSeed());
  }

  // The private key bytes, or null.
  internal byte[] PrivateKey {
    get { return privateKey; }
  }

  // The public point encoded as SEC1 (compressed or not); the raw key for the other curves.
  public byte[] m(bool compressed) {
    if (cax > 2) return caw;
    return Curve(cax).Curve.DecodePoint(caw).GetEncoded(compressed);
  }

  // Whether this is an EdDSA key.
  public bool nS() {
    return cax == 3 || cax == 4;
  }

  // Whether the private key is present.
  public bool F() {
    return privateKey != null;
  }

  // The size in bytes of one coordinate (of r and s in an ECDSA signature).
  public int c() {
    switch (cax) {
      case 0: return 32;
      case 1: return 48;
      case 2: return 66;
      case 4: return 57;
      default: return 32;
    }
  }

  // The big-endian number in exactly length bytes: leading bytes dropped, or zeros put before it.
  public static byte[] U(byte[] value, int length) {
    byte[] result = new byte[length];
    if (value.Length >= length) Array.Copy(value, value.Length - length, result, 0, length);
    else Array.Copy(value, 0, result, length - value.Length, value.Length);
    return result;
  }
}
}
