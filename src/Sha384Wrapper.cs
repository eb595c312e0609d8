using System.Security.Cryptography;

namespace SshClient {
// SHA-384 of the FIPS provider; the managed one here.
internal sealed class Sha384Wrapper : SHA384Managed {
}
}
