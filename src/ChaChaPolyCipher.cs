using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace SshClient {
// ChaCha20-Poly1305 (CipherFactory.Create("CHACHA20-POLY1305")). In SSH mode it is the
// chacha20-poly1305@openssh.com body: the Poly1305 key is the first 32 bytes of key-stream block
// 0, the text is encrypted from block 1, and the tag covers the additional data (the encrypted
// length) followed by the ciphertext; otherwise it is RFC 8439.
internal sealed class ChaChaPolyCipher : AeadCipher {
  private bool sshMode;

  public void SetSshMode(bool sshMode) {
    this.sshMode = sshMode;
  }

  protected override AeadCryptoTransform CreateTransform(bool encrypt) {
    if (!sshMode) return new AeadCryptoTransform(new ChaCha20Poly1305(), encrypt, key, iv, aad, tag, tagLength);
    return new SshTransform(encrypt, key, iv, aad, tag);
  }

  private sealed class SshTransform : AeadCryptoTransform {
    private readonly bool encrypt;
    private readonly byte[] key;
    private readonly byte[] iv;
    private readonly byte[] aad;
    private readonly byte[] expectedTag;

    internal SshTransform(bool encrypt, byte[] key, byte[] iv, byte[] aad, byte[] expectedTag) {
      this.encrypt = encrypt;
      this.key = key;
      this.iv = iv;
      this.aad = aad ?? new byte[0];
      this.expectedTag = expectedTag;
    }

    public override byte[] TransformFinalBlock(byte[] input, int offset, int count) {
      ChaChaCipher chacha = new ChaChaCipher();
      byte[] polyKey = new byte[32];
      chacha.Init(key, iv, 0);
      chacha.Process(polyKey);
      byte[] text = new byte[count];
      Array.Copy(input, offset, text, 0, count);
      if (!encrypt) {
        byte[] mac = Mac(polyKey, text);
        int diff = expectedTag == null || expectedTag.Length != mac.Length ? 1 : 0;
        for (int i = 0; diff == 0 && i < mac.Length; i++) diff |= mac[i] ^ expectedTag[i];
        if (diff != 0) throw new CryptographicException("MAC check failed.");
      }
      chacha.Init(key, iv, 1);
      chacha.Process(text);
      if (encrypt) tag = Mac(polyKey, text);
      return text;
    }

    private byte[] Mac(byte[] polyKey, byte[] ciphertext) {
      Poly1305 poly = new Poly1305();
      poly.Init(new KeyParameter(polyKey));
      poly.BlockUpdate(aad, 0, aad.Length);
      poly.BlockUpdate(ciphertext, 0, ciphertext.Length);
      byte[] mac = new byte[16];
      poly.DoFinal(mac, 0);
      return mac;
    }
  }
}
}
