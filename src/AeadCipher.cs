using System;

namespace SshClient {
// An AEAD cipher: key, nonce, tag length, additional data and (for decryption) the expected
// tag are set first; each CreateEncryptor/CreateDecryptor gives a one-message transform.
internal abstract class AeadCipher {
  protected byte[] key;
  protected byte[] iv;
  protected byte[] aad;
  protected byte[] tag;
  protected int tagLength = 128;

  public void SetKey(byte[] key) {
    this.key = (byte[])key.Clone();
  }

  // The nonce (copied: the caller goes on counting in its own array).
  public void SetIV(byte[] iv) {
    this.iv = (byte[])iv.Clone();
  }

  // The tag length in bits.
  public void SetTagLength(int bits) {
    tagLength = bits;
  }

  // The tag length in bits.
  public int GetTagSize() {
    return tagLength;
  }

  // The additional authenticated data of the next message.
  public void SetAad(byte[] aad) {
    this.aad = (byte[])aad.Clone();
  }

  // The tag the next decryption must match.
  public void SetTag(byte[] tag) {
    this.tag = (byte[])tag.Clone();
  }

  public AeadCryptoTransform CreateEncryptor() {
    return CreateTransform(true);
  }

  public AeadCryptoTransform CreateDecryptor() {
    return CreateTransform(false);
  }

  protected abstract AeadCryptoTransform CreateTransform(bool encrypt);
}
}
