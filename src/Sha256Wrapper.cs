using System.Security.Cryptography;

namespace SshClient {
// SHA-256 of the FIPS provider; the managed one here.
internal sealed class Sha256Wrapper : SHA256Managed {
}
}
