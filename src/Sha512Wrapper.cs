using System.Security.Cryptography;

namespace SshClient {
// SHA-512 of the FIPS provider; the managed one here.
internal sealed class Sha512Wrapper : SHA512Managed {
}
}
