using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;

namespace SshClient {
// AES-GCM (CipherFactory.Create("aes-gcm")).
internal sealed class AesGcmCipher : AeadCipher {
  protected override AeadCryptoTransform CreateTransform(bool encrypt) {
    return new AeadCryptoTransform(new GcmBlockCipher(new AesEngine()), encrypt, key, iv, aad, tag, tagLength);
  }
}
}
