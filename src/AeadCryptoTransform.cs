using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace SshClient {
// One AEAD message: TransformFinalBlock encrypts (then GetTag gives the tag) or checks the tag
// and decrypts.
internal class AeadCryptoTransform {
  private readonly IAeadCipher cipher;
  private readonly bool encrypt;
  private readonly byte[] expectedTag;
  protected byte[] tag;

  protected AeadCryptoTransform() {
  }

  internal AeadCryptoTransform(IAeadCipher cipher, bool encrypt, byte[] key, byte[] iv, byte[] aad, byte[] expectedTag, int tagBits) {
    this.cipher = cipher;
    this.encrypt = encrypt;
    this.expectedTag = expectedTag;
    cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagBits, iv, aad));
  }

  public virtual byte[] TransformFinalBlock(byte[] input, int offset, int count) {
    byte[] data = input;
    if (!encrypt) {
      data = new byte[count + expectedTag.Length];
      Array.Copy(input, offset, data, 0, count);
      Array.Copy(expectedTag, 0, data, count, expectedTag.Length);
      offset = 0;
      count = data.Length;
    }
    byte[] output = new byte[cipher.GetOutputSize(count)];
    try {
      int length = cipher.ProcessBytes(data, offset, count, output, 0);
      length += cipher.DoFinal(output, length);
    } catch (InvalidCipherTextException ex) {
      throw new CryptographicException(ex.Message);
    }
    if (!encrypt) return output;
    tag = cipher.GetMac();
    byte[] text = new byte[output.Length - tag.Length];
    Array.Copy(output, text, text.Length);
    return text;
  }

  // The tag of the message just encrypted.
  public byte[] GetTag() {
    return tag;
  }
}
}
