using System.Security.Cryptography;

namespace SshClient {
// SHA-1 of the FIPS provider; the managed one here.
internal sealed class Sha1Wrapper : SHA1Managed {
}
}
