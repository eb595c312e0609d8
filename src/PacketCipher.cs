/*
 * Wraps an AEAD cipher, either AES-GCM or ChaCha20-Poly1305 in SSH mode, to encrypt or decrypt
 * whole SSH packets whose 4-byte length field is authenticated as associated data rather than
 * encrypted by the AEAD. Callers pass bytes to DecryptPacket. On the first call for a packet it
 * reads the length, first decoding it with a separate header key for incoming ChaCha, and
 * allocates packetToEncrypt. That buffer stays set until a call supplies the full packet, which
 * crypto then transforms. GetPacketLength exposes the pending size, so the caller knows how many
 * bytes to collect before the next call can finish the packet.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Services;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime;
using nsoftware.RaldaRix;
namespace SshClient
{
  internal sealed class PacketCipher : System.Security.Cryptography.ICryptoTransform,
      System.IDisposable
  {
    /// <summary>
    /// The AEAD engine. crypto sets a new AAD and IV on this same instance for every packet.
    /// </summary>
    private AeadCipher mCiph = null;
    private bool encryption = false;
    /// <summary>
    /// Holds the packet being assembled and is null between packets. Its length is 4 + the length
    /// field's value + the tag bytes. A non-null value means the header has already been parsed.
    /// </summary>
    private byte[] packetToEncrypt = null;
    private bool chacha = false;
    private ChaChaCipher pls = null;
    /// <summary>
    /// The second half of a 64-byte ChaCha key. Only DecryptLength uses it, to process the 4-byte
    /// length field with its own keystream.
    /// </summary>
    private byte[] header_key = null;
    private bool disposed = false;

    public PacketCipher(byte[] key, byte[] iv, int tagLen, bool enc, bool chacha)
    {
      try {
        this.chacha = chacha;
        if (chacha)
        {
          if (Defaults.FipsMode) throw new SshException("Chacha is not supported in FIPS compliance mode.");
          mCiph = (AeadCipher)CipherFactory.Create("CHACHA20-POLY1305");
          ((ChaChaPolyCipher)mCiph).SetSshMode(true);
          // The header key must be sliced before key is reassigned on the next line. Swapping the
          // two lines would take both halves from the first 32 bytes.
          header_key = ArrayHelper.Slice(key,32,32);
          key = ArrayHelper.Slice(key,0,32);
          pls = new ChaChaCipher();
        } else {
          mCiph = (AeadCipher)CipherFactory.Create("aes-gcm");
        }
        mCiph.SetKey(key);
        mCiph.SetIV(iv);
        mCiph.SetTagLength(tagLen);
      } catch (CryptographicException) {
      }
      encryption = enc;
    }


    // This function provides the header decryption required for chacha encryption.
    public int DecryptLength(byte[] input, int inputOffset, byte[] nonce, byte[] output, int outputOffset) {
      if (Defaults.FipsMode) throw new SshException("Chacha is not supported in FIPS compliance mode.");
      // Reset and re-init with the packet nonce at counter 0, so each header gets a fresh
      // keystream independent of earlier calls. Process changes the 4 copied bytes in place. With
      // an output buffer they are written back and 0 is returned; otherwise they are read as the
      // packet length.
      pls.Reset();
      pls.Init(header_key, nonce, 0);
      byte[] header = ArrayHelper.Slice(input, inputOffset, 4);
      pls.Process(header);
      if (output!=null) {
      Array.Copy(header, 0, output, outputOffset, 4);
      return 0;
      } else return ArrayHelper.ReadInt(header, 0, 4);
    }

    // Raw (not base64 encoded) SSH packet en/decryption. This is a nonstandard
    // SSH encryption method made public through the OpenSSH implementation of
    // "aes128(192,256)-gcm@openssh.com."
    public int DecryptPacket(byte[] key, byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
    {
      // May need to wait for entire packet to come in
      if (packetToEncrypt == null)
      {
        // Fewer than 4 bytes cannot hold the length field, so nothing is consumed and 0 tells the
        // caller to supply more.
        if (count < 4)
        {
          return 0;
        }
        if ((chacha == true) && (encryption == false))
        {
          // Incoming ChaCha lengths are encrypted, so the header is decoded with the header key
          // first. Example: a decoded length of 32 with a 128-bit tag gives 4 + 32 + 16 = 52
          // bytes.
          packetToEncrypt = new byte[4 + DecryptLength(input, inputOffset, key, null, 0) + mCiph.GetTagSize() / 8];
        }
        else
        {
          packetToEncrypt = new byte[4 + ArrayHelper.ReadInt(input, inputOffset, 4) + mCiph.GetTagSize() / 8];
        }

      }

      // Until count covers the whole packet, the method returns 0 and packetToEncrypt stays
      // allocated, so later calls skip the header parsing above.
      if (count >= packetToEncrypt.Length)
      {
        int num;
        try
        {
          // For AES-GCM the length field's value must be a multiple of 16. A 52-byte buffer gives
          // 52 - 4 - 16 = 32 and passes. A length of 28 gives a 48-byte buffer, 48 - 20 = 28, and
          // is rejected.
          if (chacha == false && ((this.GetPacketLength() - 4 - mCiph.GetTagSize() / 8) % 16) != 0) {
            throw new SshException(1014, "Invalid packet.");
          }

          // When encrypting with ChaCha, the plaintext length in input is replaced in place by its
          // header-key form before the copy. That encoded header then becomes both the AAD and the
          // first 4 output bytes.
          if (chacha == true && encryption == true) DecryptLength(input, inputOffset, key, input, inputOffset);
          Array.Copy(input, inputOffset, packetToEncrypt, 0, packetToEncrypt.Length);
          crypto(key, packetToEncrypt, output, outputOffset);
        }
        catch (Exception ex)
        {
          // Any failure, including a tag mismatch, is rethrown as code 1015 carrying the original
          // message.
          string text = "Packet " + (encryption ? "encryption" : "decryption") + " failed: " + SshException.GetMessage(ex);
          throw new SshException(1015, text);
        }
        num = packetToEncrypt.Length;
        // Clearing the buffer marks the next call as the start of a new packet. The returned
        // number is how many input bytes were consumed.
        packetToEncrypt = null;
        return num;
      }
      return 0;
    }

    private void crypto(byte[] key, byte[] packet, byte[] output, int outputOffset)
    {
      // Packet size is header size + data size
      int num = packet.Length;
      // The 4 length bytes serve as AAD and are copied to the output unchanged.
      byte[] array = new byte[4];
      Array.Copy(packet, 0, array, 0, array.Length);
      Array.Copy(packet, 0, output, outputOffset, 4);

      outputOffset += 4;
      int num2 = mCiph.GetTagSize() / 8;
      AeadCryptoTransform cryptoTransform;

      if (encryption)
      {
        mCiph.SetAad(array);
        mCiph.SetIV(key);
        cryptoTransform = (AeadCryptoTransform)mCiph.CreateEncryptor();
      }
      else
      {
        mCiph.SetAad(array);
        mCiph.SetIV(key);
        // On decryption, the last tag-size bytes of the packet are the expected tag, checked
        // against the body that lies between the header and the tag.
        byte[] array2 = new byte[num2];
        Array.Copy(packet, num - num2, array2, 0, num2);
        mCiph.SetTag(array2);
        cryptoTransform = (AeadCryptoTransform)mCiph.CreateDecryptor();
      }
      // The output is the header, then the transformed body, then the fresh tag when encrypting.
      // Encryption output is therefore as long as the packet, and decryption output is one tag
      // shorter.
      byte[] array3 = cryptoTransform.TransformFinalBlock(packet, 4, num - 4 - num2);
      Array.Copy(array3, 0, output, outputOffset, array3.Length);
      if (encryption)
      {
        byte[] array4 = cryptoTransform.GetTag();
        Array.Copy(array4, 0, output, outputOffset + array3.Length, array4.Length);
      }
      // This runs only after the transform succeeded. The array passed here is the same one just
      // used as the IV.
      SshSession2.IncrementCounter(key);
    }

    public int GetPacketLength()
    {
      if (packetToEncrypt == null)
      {
        return 0;
      }
      return packetToEncrypt.Length;
    }

    public bool IsReusable()
    {
      return true;
    }

    public bool SupportsMultipleBlocks()
    {
      return true;
    }

    public int GetBlockSize()
    {
      return 16;
    }

    public int GetTagSizeBits()
    {
      return 16;
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
      return 0;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
      return null;
    }

    public bool CanReuseTransform {
      get {
        return IsReusable();
      }
    }

    public bool CanTransformMultipleBlocks {
      get {
        return SupportsMultipleBlocks();
      }
    }

    public int InputBlockSize {
      get {
        return GetBlockSize();
      }
    }

    public int OutputBlockSize {
      get {
        return GetTagSizeBits();
      }
    }

    /// <summary>
    /// Only sets the disposed flag, once. Both the finalizer and Dispose route through here.
    /// </summary>
    private void ReleaseResources(bool disposing)
    {
      if (disposed)
      {
        return;
      }
      disposed = true;
    }

    ~PacketCipher()
    {
      ReleaseResources(false);
    }

    public void Dispose()
    {
      ReleaseResources(true);
    }
  }
}
