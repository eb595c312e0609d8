using System;

namespace SshClient {
// The GSSAPI (SSPI) context of Kerberos authentication and key exchange. SSPI is Windows-only
// and not part of this build: creating, releasing and the credential-cache settings do nothing
// native, and every security call throws.
internal sealed class KerberosClient {
  private static bool cacheCredentials;
  private static int cacheExpiration;
  private string mechanism = "";

  // Whether credentials are cached (the KerberosCacheCredentials setting).
  public static bool c() {
    return cacheCredentials;
  }

  public static void o(bool value) {
    cacheCredentials = value;
  }

  // The credential cache lifetime (the KerberosCacheExpiration setting).
  public static int H() {
    return cacheExpiration;
  }

  public static void r(int value) {
    cacheExpiration = value;
  }

  // Releases the cached credentials; none are held here.
  public static void J() {
  }

  // The mechanism to use ("Kerberos" or an OID).
  public void q(string mechanism) {
    this.mechanism = mechanism ?? "";
  }

  // Whether the mechanism is Kerberos.
  public bool P() {
    return mechanism.Equals("Kerberos", StringComparison.OrdinalIgnoreCase) || mechanism.Equals("1.2.840.113554.1.2.2");
  }

  // The default realm.
  public string L(string user) {
    throw NotAvailable();
  }

  // Explicit credentials (user, domain, password).
  public void S(string user, string domain, string password) {
    throw NotAvailable();
  }

  // Acquires credentials for the target.
  public void b(string target, bool server) {
    throw NotAvailable();
  }

  // One step of the context: the peer's token in, ours out; true while more steps follow.
  public bool i(string target, bool delegation, bool server, byte[] inToken, out byte[] outToken) {
    throw NotAvailable();
  }

  // The authenticated user name.
  public string E() {
    throw NotAvailable();
  }

  // The MIC of data.
  public byte[] V(byte[] data) {
    throw NotAvailable();
  }

  // Checks the MIC of data.
  public void c(byte[] data, byte[] mic) {
    throw NotAvailable();
  }

  // The client's access token.
  public IntPtr o() {
    throw NotAvailable();
  }

  // Closes an access token.
  public void F(IntPtr token) {
    throw NotAvailable();
  }

  // Releases the context; nothing is held here.
  public void b() {
  }

  private static Exception NotAvailable() {
    return new SshException(702, "GSSAPI authentication is not available on this platform.");
  }
}
}
