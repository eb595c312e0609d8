using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SshClient {
// Creates the crypto primitives the engines use.
internal static class CipherFactory {
  private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

  // count random bytes
  public static byte[] S(int count) {
    byte[] bytes = new byte[count];
    random.GetBytes(bytes);
    return bytes;
  }

  // Same as S.
  public static byte[] GetRandomBytes(int count) {
    return S(count);
  }

  // Fills count bytes of buffer from offset with random bytes.
  public static void FillRandom(byte[] buffer, int offset, int count) {
    Array.Copy(S(count), 0, buffer, offset, count);
  }

  // A symmetric algorithm by name ("AES", "3DES", ...).
  public static SymmetricAlgorithm b(string name) {
    return SymmetricAlgorithm.Create(name);
  }

  // Sets the cipher mode.
  public static void E(SymmetricAlgorithm algorithm, CipherMode mode) {
    algorithm.Mode = mode;
  }

  // Same as E.
  public static void SetCipherMode(SymmetricAlgorithm algorithm, CipherMode mode) {
    E(algorithm, mode);
  }

  // Sets the padding.
  public static void SetPadding(SymmetricAlgorithm algorithm, PaddingMode padding) {
    algorithm.Padding = padding;
  }

  // Sets the key size in bits.
  public static void o(SymmetricAlgorithm algorithm, int keySize) {
    algorithm.KeySize = keySize;
  }

  // The SSH cipher of the name, without its mode suffix or with "-cbc": "aes128", "aes192",
  // "aes256" (the key size comes from the name), "3des".
  public static SymmetricAlgorithm CreateCipher(string name) {
    string cipher = name.ToLowerInvariant();
    if (cipher.EndsWith("-cbc", StringComparison.Ordinal)) cipher = cipher.Substring(0, cipher.Length - 4);
    SymmetricAlgorithm algorithm;
    if (cipher.StartsWith("aes", StringComparison.Ordinal) && cipher.Length > 3) {
      algorithm = Aes.Create();
      algorithm.KeySize = int.Parse(cipher.Substring(3));
    } else if (cipher.Equals("3des")) {
      algorithm = TripleDES.Create();
      algorithm.KeySize = 192;
    } else {
      throw new CryptographicException("Unsupported cipher: " + name);
    }
    return algorithm;
  }

  // The cipher from the FIPS provider; FIPS mode is never on here, so the same as CreateCipher.
  public static SymmetricAlgorithm CreateFipsCipher(string name, int provider) {
    return CreateCipher(name);
  }

  // A transform of the named algorithm with key, IV, mode, padding and key size.
  public static ICryptoTransform N(string name, byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int keySize, bool encrypt) {
    SymmetricAlgorithm algorithm = b(name);
    o(algorithm, keySize);
    E(algorithm, mode);
    SetPadding(algorithm, padding);
    return encrypt ? algorithm.CreateEncryptor(key, iv) : algorithm.CreateDecryptor(key, iv);
  }

  // The input block size of the transform.
  public static int GetBlockSize(ICryptoTransform transform) {
    return transform.InputBlockSize;
  }

  // A hash by name: "SHA1", "SHA256", "SHA384", "SHA512", "MD5".
  public static HashAlgorithm CreateHash(string name) {
    switch (name.ToUpperInvariant().Replace("-", "")) {
      case "SHA1": return SHA1.Create();
      case "SHA256": return SHA256.Create();
      case "SHA384": return SHA384.Create();
      case "SHA512": return SHA512.Create();
      case "MD5": return MD5.Create();
    }
    HashAlgorithm hash = HashAlgorithm.Create(name);
    if (hash == null) throw new CryptographicException("Unsupported hash algorithm: " + name);
    return hash;
  }

  // Same as CreateHash.
  public static HashAlgorithm x(string name) {
    return CreateHash(name);
  }

  // The hash value of the last computation.
  public static byte[] GetHash(HashAlgorithm hash) {
    return hash.Hash;
  }

  // An HMAC by name: "hmacsha1", "hmacsha256", "hmacsha384", "hmacsha512", "hmacmd5",
  // "hmacripemd160".
  public static KeyedHashAlgorithm CreateHmac(string name) {
    switch (name.ToLowerInvariant()) {
      case "hmacsha1": return new HMACSHA1();
      case "hmacsha256": return new HMACSHA256();
      case "hmacsha384": return new HMACSHA384();
      case "hmacsha512": return new HMACSHA512();
      case "hmacmd5": return new HMACMD5();
      case "hmacripemd160": return new HMACRIPEMD160();
    }
    throw new CryptographicException("Unsupported MAC algorithm: " + name);
  }

  // The HMAC from the FIPS provider; FIPS mode is never on here, so the same as CreateHmac.
  public static KeyedHashAlgorithm CreateFipsHmac(string name, bool fips) {
    return CreateHmac(name);
  }

  public static void SetHmacKey(KeyedHashAlgorithm hmac, byte[] key) {
    hmac.Key = key;
  }

  // The MAC size in bits.
  public static int GetHashSize(KeyedHashAlgorithm hmac) {
    return hmac.HashSize;
  }

  // An AEAD cipher by name: "aes-gcm" or "CHACHA20-POLY1305".
  public static object Create(string name) {
    if (name.Equals("aes-gcm", StringComparison.OrdinalIgnoreCase)) return new AesGcmCipher();
    if (name.Equals("chacha20-poly1305", StringComparison.OrdinalIgnoreCase)) return new ChaChaPolyCipher();
    throw new CryptographicException("Unsupported algorithm: " + name);
  }

  // An asymmetric algorithm by name: "ecdh".
  public static AsymmetricAlgorithm o(string name) {
    if (name.Equals("ecdh", StringComparison.OrdinalIgnoreCase)) return new EcdhAlgorithm();
    throw new CryptographicException("Unsupported algorithm: " + name);
  }

  // Sets the curve of an "ecdh" algorithm (see DhKeyPair for the numbers).
  public static void K(AsymmetricAlgorithm algorithm, int curve) {
    ((EcdhAlgorithm)algorithm).Curve = curve;
  }

  // The key of an "ecdh" algorithm as a DhKeyPair, with the private key when includePrivate.
  public static object b(AsymmetricAlgorithm algorithm, bool includePrivate) {
    DhKeyPair keyPair = ((EcdhAlgorithm)algorithm).KeyPair;
    return includePrivate ? keyPair : new DhKeyPair(keyPair.cax, keyPair.caw);
  }

  // The ECDH / X25519 shared secret of our key pair and the peer's public key: the big-endian
  // x coordinate for the NIST curves, the 32 bytes of X25519.
  public static byte[] uS(DhKeyPair mine, DhKeyPair peer) {
    if (mine.cax == 5) {
      X25519Agreement agreement = new X25519Agreement();
      agreement.Init(new X25519PrivateKeyParameters(mine.PrivateKey, 0));
      byte[] secret = new byte[agreement.AgreementSize];
      agreement.CalculateAgreement(new X25519PublicKeyParameters(peer.caw, 0), secret, 0);
      return secret;
    }
    if (mine.cax > 2) throw new CryptographicException("Key agreement is not possible with this curve.");
    ECDomainParameters domain = DhKeyPair.Domain(mine.cax);
    ECDHBasicAgreement ecdh = new ECDHBasicAgreement();
    ecdh.Init(new ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, mine.PrivateKey), domain));
    Org.BouncyCastle.Math.BigInteger x = ecdh.CalculateAgreement(new ECPublicKeyParameters(domain.Curve.DecodePoint(peer.caw), domain));
    return DhKeyPair.U(x.ToByteArrayUnsigned(), mine.c());
  }

  // Verifies signature over data with key (RSAParameters, DSAParameters or DhKeyPair). RSA and
  // ECDSA hash data with hashName; a DSA signature is SHA-1 r|s, an ECDSA one r|s of c() bytes
  // each, and an EdDSA one (hashName null) is checked as it is.
  public static bool J(object key, byte[] signature, byte[] data, string hashName) {
    if (key is RSAParameters) {
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.ImportParameters((RSAParameters)key);
        return rsa.VerifyData(data, CreateHash(hashName), signature);
      }
    }
    if (key is DSAParameters) {
      using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider()) {
        dsa.ImportParameters((DSAParameters)key);
        return dsa.VerifySignature(CreateHash("SHA1").ComputeHash(data), signature);
      }
    }
    DhKeyPair keyPair = (DhKeyPair)key;
    if (keyPair.nS()) {
      ISigner signer = keyPair.cax == 3 ? (ISigner)new Ed25519Signer() : new Ed448Signer(new byte[0]);
      if (keyPair.cax == 3) signer.Init(false, new Ed25519PublicKeyParameters(keyPair.caw, 0));
      else signer.Init(false, new Ed448PublicKeyParameters(keyPair.caw, 0));
      signer.BlockUpdate(data, 0, data.Length);
      return signer.VerifySignature(signature);
    }
    ECDomainParameters domain = DhKeyPair.Domain(keyPair.cax);
    ECDsaSigner ecdsa = new ECDsaSigner();
    ecdsa.Init(false, new ECPublicKeyParameters(domain.Curve.DecodePoint(keyPair.caw), domain));
    int half = signature.Length / 2;
    return ecdsa.VerifySignature(CreateHash(hashName).ComputeHash(data),
      new Org.BouncyCastle.Math.BigInteger(1, signature, 0, half), new Org.BouncyCastle.Math.BigInteger(1, signature, half, half));
  }

  // Signs data with key (as J): RSA gives the PKCS#1 signature, DSA r|s, ECDSA r|s of c() bytes
  // each, EdDSA the raw signature.
  public static byte[] j(object key, byte[] data, string hashName) {
    if (key is RSAParameters) {
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.ImportParameters((RSAParameters)key);
        return rsa.SignData(data, CreateHash(hashName));
      }
    }
    if (key is DSAParameters) {
      using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider()) {
        dsa.ImportParameters((DSAParameters)key);
        return dsa.CreateSignature(CreateHash("SHA1").ComputeHash(data));
      }
    }
    DhKeyPair keyPair = (DhKeyPair)key;
    if (keyPair.nS()) {
      ISigner signer = keyPair.cax == 3 ? (ISigner)new Ed25519Signer() : new Ed448Signer(new byte[0]);
      if (keyPair.cax == 3) signer.Init(true, new Ed25519PrivateKeyParameters(keyPair.PrivateKey, 0));
      else signer.Init(true, new Ed448PrivateKeyParameters(keyPair.PrivateKey, 0));
      signer.BlockUpdate(data, 0, data.Length);
      return signer.GenerateSignature();
    }
    ECDomainParameters domain = DhKeyPair.Domain(keyPair.cax);
    ECDsaSigner ecdsa = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
    ecdsa.Init(true, new ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, keyPair.PrivateKey), domain));
    Org.BouncyCastle.Math.BigInteger[] rs = ecdsa.GenerateSignature(CreateHash(hashName).ComputeHash(data));
    byte[] signature = new byte[keyPair.c() * 2];
    Array.Copy(DhKeyPair.U(rs[0].ToByteArrayUnsigned(), keyPair.c()), 0, signature, 0, keyPair.c());
    Array.Copy(DhKeyPair.U(rs[1].ToByteArrayUnsigned(), keyPair.c()), 0, signature, keyPair.c(), keyPair.c());
    return signature;
  }

  // The unsigned big-endian number as an SSH mpint body: leading zeros dropped, and one zero put
  // back when the top bit is set.
  public static byte[] lR(byte[] value) {
    int start = 0;
    while (start < value.Length && value[start] == 0) start++;
    int pad = start < value.Length && (value[start] & 0x80) != 0 ? 1 : 0;
    byte[] result = new byte[value.Length - start + pad];
    Array.Copy(value, start, result, pad, value.Length - start);
    return result;
  }

  // Same as lR.
  public static byte[] lU(byte[] value) {
    return lR(value);
  }
}
}
