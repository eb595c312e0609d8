using System;
using System.Security.Cryptography;

namespace SshClient {
// A block-cipher transform: runs the ECB, CBC, CFB and OFB modes and the padding around the
// block function that a subclass supplies in EncryptBlock, which transforms O in place.
internal abstract class BlockEncryptorBase : ICryptoTransform {
  protected byte[] O;          // the block the block function works on
  protected bool bzp;          // CanTransformMultipleBlocks
  protected bool bzq;          // CanReuseTransform
  protected CipherMode bzu;
  private readonly PaddingMode padding;
  private readonly int blockSize;
  private readonly byte[] initialIV;
  private byte[] iv;
  private byte[] held;         // decrypting with padding: the last block, kept back until the end
  private readonly bool decrypt;

  protected BlockEncryptorBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
    : this(iv, inputBlockSize, mode, padding, false) {
  }

  internal BlockEncryptorBase(byte[] iv, int blockSize, CipherMode mode, PaddingMode padding, bool decrypt) {
    this.blockSize = blockSize;
    this.bzu = mode;
    this.padding = padding;
    this.decrypt = decrypt;
    this.O = new byte[blockSize];
    this.initialIV = new byte[blockSize];
    if (iv != null) Array.Copy(iv, initialIV, Math.Min(iv.Length, blockSize));
    this.iv = (byte[])initialIV.Clone();
  }

  protected abstract void EncryptBlock();

  public int InputBlockSize { get { return blockSize; } }
  public int OutputBlockSize { get { return blockSize; } }
  public bool CanTransformMultipleBlocks { get { return bzp; } }
  public bool CanReuseTransform { get { return bzq; } }

  public void Dispose() {
    Array.Clear(O, 0, O.Length);
  }

  private bool HoldsBack {
    get { return decrypt && padding != PaddingMode.None && padding != PaddingMode.Zeros; }
  }

  public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
    if (HoldsBack) {
      byte[] data = Join(input, inputOffset, count);
      held = new byte[blockSize];
      Array.Copy(data, data.Length - blockSize, held, 0, blockSize);
      return Run(data, 0, data.Length - blockSize, output, outputOffset);
    }
    return Run(input, inputOffset, count, output, outputOffset);
  }

  public byte[] TransformFinalBlock(byte[] input, int inputOffset, int count) {
    byte[] data = Join(input, inputOffset, count);
    held = null;
    if (!decrypt && padding != PaddingMode.None) data = Pad(data);
    byte[] output = new byte[data.Length];
    Run(data, 0, data.Length, output, 0);
    if (HoldsBack && output.Length > 0) {
      int pad = output[output.Length - 1];
      if (pad < 1 || pad > blockSize) throw new CryptographicException("Padding is invalid.");
      Array.Resize(ref output, output.Length - pad);
    }
    iv = (byte[])initialIV.Clone();
    return output;
  }

  private byte[] Join(byte[] input, int offset, int count) {
    int kept = held == null ? 0 : held.Length;
    byte[] data = new byte[kept + count];
    if (kept > 0) Array.Copy(held, data, kept);
    Array.Copy(input, offset, data, kept, count);
    return data;
  }

  private byte[] Pad(byte[] data) {
    int pad = blockSize - data.Length % blockSize;
    if (padding == PaddingMode.Zeros && pad == blockSize) return data;
    byte[] padded = new byte[data.Length + pad];
    Array.Copy(data, padded, data.Length);
    if (padding == PaddingMode.ISO10126) Array.Copy(CipherFactory.S(pad), 0, padded, data.Length, pad);
    if (padding != PaddingMode.Zeros) {
      for (int i = data.Length; i < padded.Length - 1 && padding == PaddingMode.PKCS7; i++) padded[i] = (byte)pad;
      padded[padded.Length - 1] = (byte)pad;
    }
    return padded;
  }

  private int Run(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
    for (int done = 0; done < count; done += blockSize) {
      int i = inputOffset + done, o = outputOffset + done;
      switch (bzu) {
        case CipherMode.ECB:
          Array.Copy(input, i, O, 0, blockSize);
          EncryptBlock();
          Array.Copy(O, 0, output, o, blockSize);
          break;
        case CipherMode.CBC:
          if (decrypt) {
            byte[] cipherText = new byte[blockSize];
            Array.Copy(input, i, cipherText, 0, blockSize);
            Array.Copy(cipherText, O, blockSize);
            EncryptBlock();
            for (int k = 0; k < blockSize; k++) output[o + k] = (byte)(O[k] ^ iv[k]);
            iv = cipherText;
          } else {
            for (int k = 0; k < blockSize; k++) O[k] = (byte)(input[i + k] ^ iv[k]);
            EncryptBlock();
            Array.Copy(O, 0, output, o, blockSize);
            Array.Copy(O, iv, blockSize);
          }
          break;
        default: // CFB and OFB: the block function makes the key stream from the IV
          Array.Copy(iv, O, blockSize);
          EncryptBlock();
          byte[] next = new byte[blockSize];
          if (bzu == CipherMode.OFB) Array.Copy(O, next, blockSize);
          else if (decrypt) Array.Copy(input, i, next, 0, blockSize);
          for (int k = 0; k < blockSize; k++) output[o + k] = (byte)(input[i + k] ^ O[k]);
          if (bzu == CipherMode.CFB && !decrypt) Array.Copy(output, o, next, 0, blockSize);
          iv = next;
          break;
      }
    }
    return count;
  }
}
}
