using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace SshClient {
// A key and/or certificate taken from a certificate store: the user's key for public-key
// authentication, a server host key, an expected host key, a TLS certificate.
// Store types: 2 PFX file, 3 PFX blob, 6 PEM file, 7 PEM blob, 10 SSH public-key blob, 99 any
// blob (here: SSH public-key blob, PEM, OpenSSH public-key line, X.509 DER or PFX). A PEM text
// holds keys ("RSA/EC/DSA PRIVATE KEY", "PRIVATE KEY", "ENCRYPTED PRIVATE KEY", "OPENSSH
// PRIVATE KEY" unencrypted, "PUBLIC KEY") and certificates. Windows stores (0, 1) and PKCS#11
// (20, 23) are not supported here.
internal sealed class CertificateData {
  private readonly int storeType;
  private HostKeyIdentity publicKey;
  private HostKeyIdentity privateKey;
  private byte[] sshBlob;
  private X509Certificate certificate;
  private readonly List<X509Certificate> certificates = new List<X509Certificate>();

  // The certificate or key named by subject ("*" or "" for the first) in store.
  public CertificateData(int storeType, byte[] store, string password, string subject) {
    this.storeType = storeType;
    if (storeType == 0 || storeType == 1 || storeType == 20 || storeType == 23) throw new SshException(271, "Cannot open certificate store: store type " + storeType + " is not supported on this platform.");
    if (storeType == 2 || storeType == 6) store = File.ReadAllBytes(Encoding.UTF8.GetString(store));
    Load(store, password, subject);
  }

  // The same, with the store as text: a file name for the file types (or for any type when the
  // file exists), else the content itself.
  public CertificateData(int storeType, string store, string password, string subject)
    : this(storeType, StoreBytes(storeType, store), password, subject) {
  }

  // An X.509 certificate (DER or PEM).
  public CertificateData(byte[] certificate) {
    storeType = 99;
    if (IsPem(certificate)) LoadPem(Encoding.ASCII.GetString(certificate), "", "*");
    else AddCertificate(new X509CertificateParser().ReadCertificate(certificate), "*");
    if (this.certificate == null) throw new SshException(271, "No certificate found.");
  }

  private static byte[] StoreBytes(int storeType, string store) {
    if (storeType == 2 || storeType == 6) return Encoding.UTF8.GetBytes(store);
    if (store.Length < 1024 && store.IndexOfAny(Path.GetInvalidPathChars()) < 0 && File.Exists(store)) return File.ReadAllBytes(store);
    return Encoding.UTF8.GetBytes(store);
  }

  private void Load(byte[] store, string password, string subject) {
    if (store.Length > 4 && store[0] == 0 && store[1] == 0) {
      // An SSH public-key blob: a length-prefixed key type name first.
      sshBlob = store;
      SetKeys(null, OpenSshPublicKeyUtilities.ParsePublicKey(store));
      return;
    }
    if (IsPem(store)) {
      LoadPem(Encoding.UTF8.GetString(store), password, subject);
    } else if (IsPublicKeyLine(store)) {
      string[] fields = Encoding.UTF8.GetString(store).Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      sshBlob = Convert.FromBase64String(fields[1]);
      SetKeys(null, OpenSshPublicKeyUtilities.ParsePublicKey(sshBlob));
    } else {
      X509Certificate single = null;
      try {
        single = new X509CertificateParser().ReadCertificate(store);
      } catch (Exception) {
      }
      if (single != null) AddCertificate(single, subject);
      else LoadPfx(store, password, subject);
    }
    if (publicKey == null && certificate == null) throw new SshException(271, "No key or certificate found in the store.");
  }

  private static bool IsPem(byte[] data) {
    return Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096)).Contains("-----BEGIN ");
  }

  private static bool IsPublicKeyLine(byte[] data) {
    string text = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 32));
    return text.StartsWith("ssh-", StringComparison.Ordinal) || text.StartsWith("ecdsa-", StringComparison.Ordinal);
  }

  private void LoadPem(string text, string password, string subject) {
    const string openSshBegin = "-----BEGIN OPENSSH PRIVATE KEY-----";
    const string openSshEnd = "-----END OPENSSH PRIVATE KEY-----";
    int begin = text.IndexOf(openSshBegin, StringComparison.Ordinal);
    if (begin >= 0) {
      int end = text.IndexOf(openSshEnd, begin, StringComparison.Ordinal);
      string base64 = text.Substring(begin + openSshBegin.Length, end - begin - openSshBegin.Length);
      SetKeys(OpenSshPrivateKeyUtilities.ParsePrivateKeyBlob(Convert.FromBase64String(base64)), null);
      text = text.Substring(0, begin) + text.Substring(end + openSshEnd.Length);
    }
    PemReader reader = new PemReader(new StringReader(text), new PasswordFinder(password));
    object item;
    while ((item = reader.ReadObject()) != null) {
      if (item is AsymmetricCipherKeyPair) {
        AsymmetricCipherKeyPair pair = (AsymmetricCipherKeyPair)item;
        if (privateKey == null) SetKeys(pair.Private, pair.Public);
      } else if (item is AsymmetricKeyParameter) {
        AsymmetricKeyParameter key = (AsymmetricKeyParameter)item;
        if (key.IsPrivate && privateKey == null) SetKeys(key, null);
        else if (!key.IsPrivate && publicKey == null) SetKeys(null, key);
      } else if (item is X509Certificate) {
        AddCertificate((X509Certificate)item, subject);
      }
    }
  }

  private void LoadPfx(byte[] store, string password, string subject) {
    Pkcs12Store pfx = new Pkcs12StoreBuilder().Build();
    pfx.Load(new MemoryStream(store), (password ?? "").ToCharArray());
    foreach (string alias in pfx.Aliases) {
      X509CertificateEntry entry = pfx.GetCertificate(alias);
      if (entry == null || !Matches(entry.Certificate, subject)) continue;
      AddCertificate(entry.Certificate, "*");
      if (pfx.IsKeyEntry(alias)) SetKeys(pfx.GetKey(alias).Key, entry.Certificate.GetPublicKey());
      break;
    }
  }

  private static bool Matches(X509Certificate candidate, string subject) {
    return string.IsNullOrEmpty(subject) || subject == "*" || candidate.SubjectDN.ToString().IndexOf(subject, StringComparison.OrdinalIgnoreCase) >= 0;
  }

  private void AddCertificate(X509Certificate candidate, string subject) {
    certificates.Add(candidate);
    if (certificate != null || !Matches(candidate, subject)) return;
    certificate = candidate;
    if (publicKey == null) SetKeys(null, candidate.GetPublicKey());
  }

  // Sets the key from BouncyCastle parameters; the public key is derived from the private one
  // when not given.
  private void SetKeys(AsymmetricKeyParameter privateParameters, AsymmetricKeyParameter publicParameters) {
    if (privateParameters is RsaPrivateCrtKeyParameters) {
      RsaPrivateCrtKeyParameters rsa = (RsaPrivateCrtKeyParameters)privateParameters;
      privateKey = new br(Number(rsa.Modulus), Number(rsa.Exponent), Number(rsa.PublicExponent), Number(rsa.P), Number(rsa.Q), Number(rsa.DP), Number(rsa.DQ), Number(rsa.QInv));
      if (publicParameters == null) publicParameters = new RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
    } else if (privateParameters is RsaKeyParameters) {
      RsaKeyParameters rsa = (RsaKeyParameters)privateParameters;
      privateKey = new bM(Number(rsa.Modulus), Number(rsa.Exponent));
    } else if (privateParameters is DsaPrivateKeyParameters) {
      DsaPrivateKeyParameters dsa = (DsaPrivateKeyParameters)privateParameters;
      privateKey = new bw(Number(dsa.X), Domain(dsa.Parameters));
      if (publicParameters == null) publicParameters = new DsaPublicKeyParameters(dsa.Parameters.G.ModPow(dsa.X, dsa.Parameters.P), dsa.Parameters);
    } else if (privateParameters is ECPrivateKeyParameters) {
      ECPrivateKeyParameters ec = (ECPrivateKeyParameters)privateParameters;
      DhKeyPair pair = DhKeyPair.FromPrivate(CurveOf(ec.Parameters), ec.D.ToByteArrayUnsigned());
      privateKey = new bN(pair);
      if (publicParameters == null) publicParameters = new ECPublicKeyParameters(ec.Parameters.G.Multiply(ec.D).Normalize(), ec.Parameters);
    } else if (privateParameters is Ed25519PrivateKeyParameters) {
      Ed25519PrivateKeyParameters ed = (Ed25519PrivateKeyParameters)privateParameters;
      privateKey = new Oj(new DhKeyPair(3, ed.GeneratePublicKey().GetEncoded(), ed.GetEncoded()));
      if (publicParameters == null) publicParameters = ed.GeneratePublicKey();
    } else if (privateParameters is Ed448PrivateKeyParameters) {
      Ed448PrivateKeyParameters ed = (Ed448PrivateKeyParameters)privateParameters;
      privateKey = new Oj(new DhKeyPair(4, ed.GeneratePublicKey().GetEncoded(), ed.GetEncoded()));
      if (publicParameters == null) publicParameters = ed.GeneratePublicKey();
    } else if (privateParameters != null) {
      throw new SshException(271, "Unsupported private key type.");
    }

    if (publicParameters is RsaKeyParameters) {
      RsaKeyParameters rsa = (RsaKeyParameters)publicParameters;
      publicKey = new bc(Number(rsa.Modulus), Number(rsa.Exponent));
    } else if (publicParameters is DsaPublicKeyParameters) {
      DsaPublicKeyParameters dsa = (DsaPublicKeyParameters)publicParameters;
      publicKey = new bG(Number(dsa.Y), Domain(dsa.Parameters));
    } else if (publicParameters is ECPublicKeyParameters) {
      ECPublicKeyParameters ec = (ECPublicKeyParameters)publicParameters;
      publicKey = new bK(new DhKeyPair(CurveOf(ec.Parameters), ec.Q.Normalize().GetEncoded(false)));
    } else if (publicParameters is Ed25519PublicKeyParameters) {
      publicKey = new Of(new DhKeyPair(3, ((Ed25519PublicKeyParameters)publicParameters).GetEncoded()));
    } else if (publicParameters is Ed448PublicKeyParameters) {
      publicKey = new Of(new DhKeyPair(4, ((Ed448PublicKeyParameters)publicParameters).GetEncoded()));
    } else if (publicParameters != null) {
      throw new SshException(271, "Unsupported public key type.");
    }
    if (publicParameters != null && sshBlob == null && !(publicParameters is Ed448PublicKeyParameters)) sshBlob = OpenSshPublicKeyUtilities.EncodePublicKey(publicParameters);
  }

  private static PublicKeyBlob Number(Org.BouncyCastle.Math.BigInteger value) {
    return new PublicKeyBlob(value.SignValue, value.Abs().ToByteArrayUnsigned());
  }

  private static bi Domain(DsaParameters parameters) {
    return new bi(Number(parameters.P), Number(parameters.Q), Number(parameters.G));
  }

  private static int CurveOf(ECDomainParameters parameters) {
    int bits = parameters.Curve.FieldSize;
    if (bits == 256) return 0;
    if (bits == 384) return 1;
    if (bits == 521) return 2;
    throw new SshException(271, "Unsupported elliptic curve.");
  }

  // The key type: 1 RSA, 2 DSA, 3 ECDSA, 4 EdDSA; 0 without a key.
  public int mU() {
    HostKeyIdentity key = publicKey ?? privateKey;
    if (key is bc || key is bM) return 1;
    if (key is bG || key is bw) return 2;
    if (key is bK || key is bN) return 3;
    if (key is Of || key is Oj) return 4;
    return 0;
  }

  // Whether the private key is present.
  public bool ms() {
    return privateKey != null;
  }

  // The private key (bM or br, bw, bN, Oj), or null.
  public HostKeyIdentity WP() {
    return privateKey;
  }

  // The public key (bc, bG, bK, Of), or null.
  public HostKeyIdentity Wr() {
    return publicKey;
  }

  // Whether this is a plain key, without an X.509 certificate.
  public bool Wb() {
    return certificate == null;
  }

  // The native key handle: none here.
  public IntPtr Wk() {
    return IntPtr.Zero;
  }

  // Whether the key is on a PKCS#11 token: never here.
  public bool Wl() {
    return false;
  }

  // The fingerprint of the SSH public-key blob: MD5 as colon-separated hex, the others (SHA1,
  // SHA256) as the hash name, a colon and unpadded base64, as ssh-keygen shows them.
  public string F(string hashName) {
    if (sshBlob == null) return "";
    byte[] hash = CipherFactory.CreateHash(hashName).ComputeHash(sshBlob);
    if (hashName.Equals("MD5", StringComparison.OrdinalIgnoreCase)) return BitConverter.ToString(hash).Replace('-', ':').ToLowerInvariant();
    return hashName.ToUpperInvariant().Replace("-", "") + ":" + Convert.ToBase64String(hash).TrimEnd('=');
  }

  // The certificate's subject, "" for a plain key.
  public string mo() {
    return certificate == null ? "" : certificate.SubjectDN.ToString();
  }

  // The certificate's issuer, "" for a plain key.
  public string mb() {
    return certificate == null ? "" : certificate.IssuerDN.ToString();
  }

  // The encoded (DER) certificate, empty for a plain key.
  public byte[] mT() {
    return certificate == null ? new byte[0] : certificate.GetEncoded();
  }

  // Same as mT.
  public byte[] q() {
    return mT();
  }

  // 0 when now is within the certificate's validity period, -1 before it, 1 after it.
  public int mN() {
    if (certificate == null) return 0;
    DateTime now = DateTime.UtcNow;
    if (now < certificate.NotBefore.ToUniversalTime()) return -1;
    return now > certificate.NotAfter.ToUniversalTime() ? 1 : 0;
  }

  // The serial number as hex text.
  public string mH() {
    return certificate == null ? "" : BitConverter.ToString(certificate.SerialNumber.ToByteArrayUnsigned()).Replace("-", "");
  }

  // The signature algorithm's name as the validator lists them ("sha1RSA", "RSA_SHA256RSA",
  // "ECDSA_SHA256", ...); the OID when it has no name there.
  public string mZ() {
    if (certificate == null) return null;
    switch (certificate.SigAlgOid) {
      case "1.2.840.113549.1.1.4": return "RSA_MD5RSA";
      case "1.2.840.113549.1.1.5": return "sha1RSA";
      case "1.2.840.113549.1.1.11": return "RSA_SHA256RSA";
      case "1.2.840.113549.1.1.12": return "RSA_SHA384RSA";
      case "1.2.840.113549.1.1.13": return "RSA_SHA512RSA";
      case "1.2.840.113549.1.1.14": return "RSA_SHA224RSA";
      case "1.2.840.10040.4.3": return "DATA_STRUCTURE";
      case "2.16.840.1.101.3.4.3.2": return "dsa-with-sha256";
      case "1.2.840.10045.4.1": return "ECDSA_SHA1";
      case "1.2.840.10045.4.3.1": return "ECDSA_SHA224";
      case "1.2.840.10045.4.3.2": return "ECDSA_SHA256";
      case "1.2.840.10045.4.3.3": return "ECDSA_SHA384";
      case "1.2.840.10045.4.3.4": return "ECDSA_SHA512";
    }
    return certificate.SigAlgOid;
  }

  // The DNS names of the subject alternative names, comma-separated.
  public string mW() {
    StringBuilder names = new StringBuilder();
    if (certificate == null || certificate.GetSubjectAlternativeNames() == null) return "";
    foreach (IList<object> name in certificate.GetSubjectAlternativeNames()) {
      if ((int)name[0] != Org.BouncyCastle.Asn1.X509.GeneralName.DnsName) continue;
      if (names.Length > 0) names.Append(',');
      names.Append(name[1]);
    }
    return names.ToString();
  }

  // The URLs of the CRL distribution points.
  public ByteQueue mY() {
    ByteQueue urls = new ByteQueue();
    if (certificate == null) return urls;
    Org.BouncyCastle.Asn1.Asn1OctetString value = certificate.GetExtensionValue(Org.BouncyCastle.Asn1.X509.X509Extensions.CrlDistributionPoints);
    if (value == null) return urls;
    Org.BouncyCastle.Asn1.X509.CrlDistPoint points = Org.BouncyCastle.Asn1.X509.CrlDistPoint.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(value.GetOctets()));
    foreach (Org.BouncyCastle.Asn1.X509.DistributionPoint point in points.GetDistributionPoints()) {
      if (point.DistributionPointName == null || point.DistributionPointName.Type != Org.BouncyCastle.Asn1.X509.DistributionPointName.FullName) continue;
      foreach (Org.BouncyCastle.Asn1.X509.GeneralName name in Org.BouncyCastle.Asn1.X509.GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames()) {
        if (name.TagNo == Org.BouncyCastle.Asn1.X509.GeneralName.UniformResourceIdentifier) urls.Add(name.Name.ToString());
      }
    }
    return urls;
  }

  // All certificates of the store.
  public CertificateData[] c() {
    CertificateData[] all = new CertificateData[certificates.Count];
    for (int i = 0; i < all.Length; i++) all[i] = new CertificateData(certificates[i].GetEncoded());
    return all;
  }

  private sealed class PasswordFinder : IPasswordFinder {
    private readonly string password;

    public PasswordFinder(string password) {
      this.password = password ?? "";
    }

    public char[] GetPassword() {
      return password.ToCharArray();
    }
  }
}
}
