namespace SshClient {
// The FIPS crypto provider (see CryptoProviders).
internal sealed class FipsProvider {
}
}
