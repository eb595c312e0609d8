using System;
using System.Collections.Generic;
using System.Text;

namespace SshClient {
// Algorithm names and lists, key-exchange kinds, Diffie-Hellman groups and protocol texts shared
// by the SSH transport, client and server.
internal static class AlgorithmNames {
  // Base64 of the MD5 of the DER-encoded Kerberos V5 OID (RFC 4462): the suffix of GSS key
  // exchange names.
  private const string KerberosSuffix = "toWM5Slw5Ew8Mqkay+al2g==";

  public static readonly string DhGroup1Sha1 = "diffie-hellman-group1-sha1";
  public static readonly string DhGroup14Sha1 = "diffie-hellman-group14-sha1";
  public static readonly string DhGroup14Sha1Alt = "gss-group14-sha1-" + KerberosSuffix;
  public static readonly string DhGroup14Sha256 = "diffie-hellman-group14-sha256";
  public static readonly string DhGroup14Sha256Alt = "gss-group14-sha256-" + KerberosSuffix;
  public static readonly string DhGroup16Sha512 = "diffie-hellman-group16-sha512";
  public static readonly string DhGroup16Sha512Alt = "gss-group16-sha512-" + KerberosSuffix;
  public static readonly string DhGroup18Sha512 = "diffie-hellman-group18-sha512";
  public static readonly string DhGexSha1 = "diffie-hellman-group-exchange-sha1";
  public static readonly string DhGexSha1Alt = "gss-gex-sha1-" + KerberosSuffix;
  public static readonly string DhGexSha256 = "diffie-hellman-group-exchange-sha256";

  // Group exchange with SHA-256.
  public static readonly string ffk = DhGexSha256;

  // GSS key exchange over ECDH P-256 and over Curve25519.
  public static readonly string ffn = "gss-nistp256-sha256-" + KerberosSuffix;
  public static readonly string ffo = "gss-curve25519-sha256-" + KerberosSuffix;

  // Default key exchange list.
  public static readonly string[] N = new string[] {
    "curve25519-sha256", "curve25519-sha256@libssh.org",
    "ecdh-sha2-nistp256", "ecdh-sha2-nistp384", "ecdh-sha2-nistp521",
    "diffie-hellman-group-exchange-sha256",
    "diffie-hellman-group16-sha512", "diffie-hellman-group18-sha512", "diffie-hellman-group14-sha256"
  };

  // Default server host key list.
  public static readonly string[] x = new string[] {
    "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521",
    "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa"
  };

  // Default cipher list: the components' EncryptionAlgorithms default.
  public static readonly string[] Y = new string[] {
    "aes256-ctr", "aes192-ctr", "aes128-ctr", "aes256-cbc", "aes192-cbc", "aes128-cbc",
    "3des-ctr", "3des-cbc", "blowfish-cbc", "arcfour256", "arcfour128", "arcfour", "cast128-cbc",
    "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "chacha20-poly1305@openssh.com"
  };

  // Default MAC list.
  public static readonly string[] p = new string[] {
    "hmac-sha2-256", "hmac-sha2-512", "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com",
    "hmac-sha1", "umac-64@openssh.com", "umac-128@openssh.com"
  };

  // Default compression list: the components' CompressionAlgorithms default.
  public static readonly string[] ffr = new string[] { "none", "zlib" };

  // Default user-key signature algorithm list.
  public static readonly string[] ffs = new string[] {
    "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521",
    "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa", "ssh-dss"
  };

  // Group-exchange groups, smallest first: the RFC 2409 1024-bit group and the RFC 3526 MODP
  // groups, all with generator 2.
  public static readonly int[] GroupSizes = new int[] { 1024, 1536, 2048, 3072, 4096, 6144, 8192 };

  public static readonly string[] GroupPrimes = new string[] {
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF",
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA237327FFFFFFFFFFFFFFFF",
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF",
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF",
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF",
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DCC4024FFFFFFFFFFFFFFFF",
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF"
  };

  public static readonly int[] S = GroupSizes;

  public static readonly string[] A = GroupPrimes;

  // The last part of a resolved remote directory path, and the remote path separator.
  public static readonly string ffh = "/";

  public static readonly string PathSeparator = "/";

  // Sizes of the uint32 fields of a channel message.
  public const int UInt32Length = 4;
  public const int LengthFieldSize = 4;

  public static readonly string UnexpectedReplyText = "Unexpected reply from server.";
  public static readonly string ServiceRejectedText = "Service request rejected by server.";
  public const int ProtocolErrorCode = 13003;

  // Group exchange (diffie-hellman-group-exchange-*).
  public static bool b(string kex) {
    return kex.StartsWith("diffie-hellman-group-exchange-", StringComparison.Ordinal);
  }

  // ECDH over a NIST curve or Curve25519, without GSS.
  public static bool c(string kex) {
    return kex.StartsWith("ecdh-sha2-", StringComparison.Ordinal) || kex.StartsWith("curve25519-sha256", StringComparison.Ordinal);
  }

  // GSS-API key exchange (gss-*).
  public static bool H(string kex) {
    return kex.StartsWith("gss-", StringComparison.Ordinal);
  }

  // GSS-API key exchange over ECDH (gss-nistp256-*, gss-curve25519-*).
  public static bool J(string kex) {
    return kex.StartsWith("gss-nistp", StringComparison.Ordinal) || kex.StartsWith("gss-curve25519-", StringComparison.Ordinal);
  }

  public static bool IsGssKex(string kex) { return H(kex); }

  // Group exchange, with or without GSS.
  public static bool IsGroupExchange(string kex) {
    return b(kex) || kex.StartsWith("gss-gex-", StringComparison.Ordinal);
  }

  // Curve25519, with or without GSS.
  public static bool IsCurve25519Kex(string kex) {
    return kex.StartsWith("curve25519-sha256", StringComparison.Ordinal) || kex.StartsWith("gss-curve25519-", StringComparison.Ordinal);
  }

  // ECDH over a NIST curve, with or without GSS.
  public static bool IsEcdhKex(string kex) {
    return kex.StartsWith("ecdh-sha2-", StringComparison.Ordinal) || kex.StartsWith("gss-nistp", StringComparison.Ordinal);
  }

  // A group size in bits kept within 1024..8192 (PreferredDHGroupBits).
  public static int V(int bits) {
    return Math.Max(1024, Math.Min(8192, bits));
  }

  // A group size in bits kept within 1024..8192 (MaxDHGroupBits).
  public static int F(int bits) {
    return V(bits);
  }

  // The list without what FIPS mode refuses (chacha20-poly1305, umac); the list as it is
  // otherwise.
  private static string[] Allowed(string[] names) {
    if (!Defaults.aft) return names;
    List<string> result = new List<string>();
    foreach (string name in names) {
      if (name.IndexOf("chacha20", StringComparison.OrdinalIgnoreCase) < 0 && !name.StartsWith("umac", StringComparison.OrdinalIgnoreCase)) result.Add(name);
    }
    return result.ToArray();
  }

  // Cipher, key exchange, MAC, host key and user-key lists as usable in the current mode.
  public static string[] d(string[] names) { return Allowed(names); }

  public static string[] m(string[] names) { return Allowed(names); }

  public static string[] a(string[] names) { return Allowed(names); }

  public static string[] r(string[] names) { return Allowed(names); }

  public static string[] T(string[] names) { return Allowed(names); }

  // Compression list, as it is.
  public static string[] o(string[] names) {
    return names;
  }

  // GSS-API mechanism OIDs for the GSSAPIMechanisms setting: bit 1 Kerberos V5, bit 2 the
  // Microsoft Kerberos OID; 0 means Kerberos V5.
  public static string[] P(int mechanisms) {
    List<string> oids = new List<string>();
    if (mechanisms == 0 || (mechanisms & 1) != 0) oids.Add("1.2.840.113554.1.2.2");
    if ((mechanisms & 2) != 0) oids.Add("1.2.840.48018.1.2.2");
    return oids.ToArray();
  }

  // Dotted text of a DER-encoded OID (with or without its tag and length).
  public static string E(byte[] oid) {
    int start = (oid.Length > 1 && oid[0] == 6) ? 2 : 0;
    StringBuilder text = new StringBuilder();
    long value = 0;
    bool first = true;
    for (int i = start; i < oid.Length; i++) {
      value = (value << 7) | (long)(oid[i] & 127);
      if ((oid[i] & 128) != 0) continue;
      if (first) {
        text.Append(Math.Min(value / 40, 2)).Append('.').Append(value - Math.Min(value / 40, 2) * 40);
        first = false;
      } else {
        text.Append('.').Append(value);
      }
      value = 0;
    }
    return text.ToString();
  }

  // The first mechanism OID of a gssapi-with-mic request (count, then OID blobs), as dotted
  // text; "" when there is none.
  public static string y(SftpPacket request, int timeout) {
    int count = request.pS();
    if (count <= 0) return "";
    return E(request.pH());
  }

  // RFC 4253 text of a disconnect reason code.
  public static string GetDisconnectReason(int code) {
    switch (code) {
      case 1: return "Host not allowed to connect";
      case 2: return "Protocol error";
      case 3: return "Key exchange failed";
      case 4: return "Reserved";
      case 5: return "MAC error";
      case 6: return "Compression error";
      case 7: return "Service not available";
      case 8: return "Protocol version not supported";
      case 9: return "Host key not verifiable";
      case 10: return "Connection lost";
      case 11: return "Disconnected by application";
      case 12: return "Too many connections";
      case 13: return "Authentication cancelled by user";
      case 14: return "No more authentication methods available";
      case 15: return "Illegal user name";
      default: return "Unknown reason (" + code.ToString() + ")";
    }
  }

  // UTF-8 text of the bytes.
  public static string DecodeText(byte[] data) {
    return Encoding.UTF8.GetString(data);
  }
}
}
