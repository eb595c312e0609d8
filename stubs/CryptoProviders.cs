namespace SshClient {
// The crypto provider in use: a FipsProvider only in FIPS mode, which is never on here.
internal static class CryptoProviders {
  public static object GetDefault() {
    return null;
  }
}
}
