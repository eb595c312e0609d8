using System.Security.Cryptography;

namespace SshClient {
// The decrypting side of BlockEncryptorBase: the subclass's DecryptBlock is the block function.
internal abstract class BlockDecryptorBase : BlockEncryptorBase {
  protected BlockDecryptorBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
    : base(iv, inputBlockSize, mode, padding, true) {
  }

  protected abstract void DecryptBlock();

  protected sealed override void EncryptBlock() {
    DecryptBlock();
  }
}
}
