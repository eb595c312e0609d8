using System.Security.Cryptography.X509Certificates;

namespace SshClient {
// The part of CertificateValidator that the SSH transport and client call: EC and EdDSA keys as
// DhKeyPair, and the chain check of x509v3-* host keys.
internal sealed partial class CertificateValidator {
  // The ECDSA key as a DhKeyPair: the private key (with its public point) when given, else the public key.
  public static DhKeyPair L(bN privateKey, bK publicKey) {
    return privateKey != null ? privateKey.KeyPair : publicKey.KeyPair;
  }

  // The EdDSA key as a DhKeyPair, as L.
  public static DhKeyPair b(Oj privateKey, Of publicKey) {
    return privateKey != null ? privateKey.KeyPair : publicKey.KeyPair;
  }

  // The ECDSA key of the certificate.
  public static DhKeyPair x(CertificateData certificate) {
    return L((bN)certificate.WP(), (bK)certificate.Wr());
  }

  // The EdDSA key of the certificate.
  public static DhKeyPair g(CertificateData certificate) {
    return b((Oj)certificate.WP(), (Of)certificate.Wr());
  }

  // Checks the chain of an X.509 host certificate: 0 when it builds to a trusted root, else 1
  // with the chain status in statusText[0].
  public static uint f(CertificateData certificate, ByteQueue extraCertificates, string host, string usage, int flags, string store, string storePassword, string[] reasons, string[] statusText) {
    X509Chain chain = new X509Chain();
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    foreach (object extra in extraCertificates) chain.ChainPolicy.ExtraStore.Add(new X509Certificate2((byte[])extra));
    if (chain.Build(new X509Certificate2(certificate.mT()))) return 0;
    statusText[0] = chain.ChainStatus.Length > 0 ? chain.ChainStatus[0].StatusInformation : "The certificate chain could not be built.";
    return 1;
  }
}
}
