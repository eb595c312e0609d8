using System;
using System.Security.Cryptography;

namespace SshClient {
// Hashing and signing with a native (Windows key store) key handle, for keys whose private part
// cannot be exported. Reached only on Windows; the native signer is not part of this build.
internal sealed class NativeRsa {
  private HashAlgorithm hash;

  // Starts a hash by name ("SHA1", "SHA256", ...).
  public void n(string hashName) {
    hash = CipherFactory.CreateHash(hashName);
  }

  // Hashes data; final ends the hash.
  public void U(byte[] data, bool final) {
    if (final) hash.TransformFinalBlock(data, 0, data.Length);
    else hash.TransformBlock(data, 0, data.Length, null, 0);
  }

  // The hash value.
  public byte[] L() {
    return hash.Hash;
  }

  // Opens an RSA key handle.
  public void g(IntPtr handle) {
    throw NotAvailable();
  }

  // Signs the hash with the RSA key.
  public byte[] L(byte[] hashValue, string hashName, bool pss, string mgfHashName, int saltLength) {
    throw NotAvailable();
  }

  // Opens an ECDSA key handle.
  public void a(IntPtr handle) {
    throw NotAvailable();
  }

  // Signs the hash with the ECDSA key.
  public byte[] k(byte[] hashValue, int flags) {
    throw NotAvailable();
  }

  private static Exception NotAvailable() {
    return new CryptographicException("Native key handles are not supported on this platform.");
  }
}
}
