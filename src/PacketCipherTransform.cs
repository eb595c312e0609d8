using System;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
#pragma warning disable 1591

namespace SshClient
{
internal sealed class PacketCipherTransform : ICryptoTransform
{
	#region Constructors

	public PacketCipherTransform(byte[] key, byte[] IV, int type, bool encrypting, bool encryptType) 
	{
		try 
		{
_encryptType = encryptType;
if (encryptType) {
if (FipsSettings.q) throw new PacketCryptoException("Chacha is not supported in FIPS compliance mode.");
_cipher = (AeadCipher)CipherFactory.V("CHACHA20-POLY1305");
((CipherControl)_cipher).x(true);
// ChaCha keys are 64 bytes: bytes 32 to 63 encrypt the length field, bytes 0 to 31 feed the AEAD
// cipher.
_headerKey = ArrayHelper.q(key, 32, 32);
key = ArrayHelper.q(key, 0, 32);
_chacha = new ChaChaEngine();
} else {
_cipher = (AeadCipher)CipherFactory.V("aes-gcm");
}
_cipher.Dj(key);
_cipher.XG(IV);
_cipher.S(type);
		} 
		catch (System.Security.Cryptography.CryptographicException) {}
		_encrypting = encrypting;
	}//PacketCipherTransform


	#endregion

	#region Methods

	public int EncryptChaChaPayload(byte[] header, int offset, byte[] tag, byte[] result, int rOffset) {
	if (FipsSettings.q) throw new PacketCryptoException("Chacha is not supported in FIPS compliance mode.");
_chacha.S();
// Keys the header engine with the second 32 bytes of the key and uses the packet nonce, so the
// length field never shares a keystream with the payload key.
_chacha.b(_headerKey, tag, 0L);
byte[] h = ArrayHelper.q(header, offset, 4);
_chacha.S(h);
if (result != null) {
StreamHelper.CopyArraySegment(h, 0, result, rOffset, 4);
return 0;
} else return ArrayHelper.ReadInt(h, 0, 4);
}


	/// <summary>
	///	Encrypt or decrypt the packet in the input buffer.
	/// </summary>
	/// <param name="mac">Per-packet nonce; cleared after use.</param>
	/// <param name="input">Input buffer holding the packet byte array.</param>
	/// <param name="offset">Offset within the input buffer.</param>
	/// <param name="length">Number of bytes worth of data in the buffer.</param>
	/// <param name="output">Processed packet output buffer.</param>
	/// <param name="outoff">Offset within the output buffer.</param>
	/// <returns>Number of bytes processed, or 0 if more data is needed.</returns>
	public int ProcessPacket(byte[] mac, byte[] input, int offset, int length, byte[] output, int outoff) {

		if (_packet == null) {
			if (length < 4) {
				return 0; //need at least 4 bytes to determine packet length
			}
			// Packet buffer is the length (4) of the packet length identifier, the packet length,
			// and the auth tag length. Inbound chacha has an encrypted length that is decrypted first.
			int taglen = _cipher.J() / 8;
			int packetLength;
			if (_encryptType && !_encrypting) {
				// Inbound ChaCha packets carry an encrypted length, so it is decrypted with the
				// header key and the packet nonce before it can size the buffer.
				packetLength = EncryptChaChaPayload(input, offset, mac, null, 0);
			}
			else {
				packetLength = ArrayHelper.ReadInt(input, offset, 4);
			}
			// Guards the 4 + packetLength + taglen sum below from overflowing int; a negative
			// length also lands here.
			if (packetLength < 0 || packetLength > int.MaxValue - 4 - taglen) {
				throw new PacketCryptoException(1014, "Invalid packet.");
			}
			_packet = new byte[4+packetLength+taglen];
		}

    
    	// The whole packet (4-byte length, body, tag) must already be in the input; a shorter
    	// input returns 0 and keeps _packet, so the caller resends from the same offset with more
    	// bytes.
    	if (length >= _packet.Length) {
			try {
				// For AES-GCM the body between the length field and the tag must be a whole number
				// of 16-byte blocks.
				if (!_encryptType && (((this.GetBufferedLength()-4-(_cipher.J() / 8)) % 16) != 0)) {
				 throw new PacketCryptoException(1014, "Invalid packet.");
				}
				// Outbound ChaCha encrypts the 4 length bytes in place in the caller's input
				// before the copy, so the length that reaches the output is already encrypted.
				if (_encryptType && _encrypting) EncryptChaChaPayload(input, offset, mac, input, offset); //Encrypt the length
    			System.Buffer.BlockCopy(input, offset, _packet, 0, _packet.Length);
	    		Transform(mac, _packet, output, outoff);
			} catch (System.Exception e) {
    			string message = "Packet "+(_encrypting?"encryption":"decryption")+" failed: "+PacketCryptoException.y(e);
				throw new PacketCryptoException(1015, message);
    		}
		    int ret = _packet.Length;
    		// Clearing the buffer makes the next call read a fresh length field.
    		_packet = null;
		    return ret;
		}

		return 0;
    }//ProcessPacket


	private void Transform(byte[] mac, byte[] input, byte[] output, int outoff)
	{
		int length = input.Length;
		byte[] Lbuffer = new byte[4];
		// The clear or encrypted length field is passed to the cipher as associated data, so the
		// tag also covers it.
		System.Buffer.BlockCopy(input, 0, Lbuffer, 0, Lbuffer.Length);

		// copy the message length first
		System.Buffer.BlockCopy(input, 0, output, outoff, 4);
		outoff += 4;

		int taglen = _cipher.J() / 8; //AEAD tag length
		AeadTransform cipher = null;
		byte[] ctext;

		if(_encrypting) {
    		_cipher.b(Lbuffer); //Set the 4 byte length
    		_cipher.XG(mac); //Set the IV
    		cipher = (AeadTransform)_cipher.CreateEncryptor();
        } else {
		// check the integrity
			_cipher.b(Lbuffer); //Set the 4 byte length
			_cipher.XG(mac); //Set the IV

			byte[] jtag = new byte[taglen];
			// The tag is the last taglen bytes of the packet; with a 16-byte tag and a 36-byte
			// packet it spans bytes 20 to 35.
			System.Buffer.BlockCopy(input, length-taglen, jtag, 0, taglen);

			_cipher.V(jtag);

			cipher = (AeadTransform)_cipher.CreateDecryptor();
		}

		// Only the body between the 4-byte length and the tag is transformed.
		ctext = cipher.TransformFinalBlock(input, 4, length - 4 - taglen);

		System.Buffer.BlockCopy(ctext, 0, output, outoff, ctext.Length);
		// On encryption the tag is appended right after the ciphertext; on decryption it is
		// dropped from the output.
		if (_encrypting) {
			byte[] m = cipher.lz(); //MAC
			System.Buffer.BlockCopy(m, 0, output, outoff+ctext.Length, m.Length);
		}
		// The nonce array belongs to the caller and is wiped here, so each packet needs a new one.
		BufferWiper.cd(mac);
	}


	#endregion

	#region Properties

	/// <summary>
	/// Length of the current crypto packet.
	/// </summary>
	public int GetBufferedLength()
	{
		return (_packet == null) ? 0 : _packet.Length;
	}//PacketLength

	public bool SupportsReuse() {
	return true;
	}//definitely reusable

	///<summary>
	///	Specifies whether this engine can transform multiple blocks at a time.
	///</summary>
	public bool SupportsMultipleBlocks()
	{
		return true; 
	}//CanTransformMultipleBlocks

	///<summary>
	///	Returns the size of the input block.
	///</summary>
	public int GetInputBlockSize()	//InputBlockSize
	{
		// Block sizes match the 16-byte AES block; whole packets go through ProcessPacket instead.
		return 16;
	}//InputBlockSize

	///<summary>
	///	Gets the size of the output block.
	///</summary>
	public int GetOutputBlockSize()	//OutputBlockSize
	{
		return 16;
	}//OutputBlockSize



	#endregion

	#region ICryptoTransform

	public int TransformBlock(byte[] input, int offset, int count, 
		byte[] output, int outputOffset)
	{
		return 0;
	}//TransformBlock

	public byte[] TransformFinalBlock(byte[] input, int offset, int count)
	{
		return null;
	}//TransformFinalBlock

	
	///<summary>
	///	Specifies whether multiple transforms can be performed using the current instance.
	///</summary>
	public bool CanReuseTransform 
	{ 
		get 
		{
			return SupportsReuse();  
		} 
	}

	public bool CanTransformMultipleBlocks 
	{
		get
		{
			return SupportsMultipleBlocks();
		}
	}

	public int InputBlockSize
	{
		get
		{
			return GetInputBlockSize();
		}
	}

	public int OutputBlockSize
	{
		get
		{
			return GetOutputBlockSize();
		}
	}


	#endregion


	#region IDisposable implementation

	private bool _disposed = false;

	///<summary>
	///	Use C# destructor syntax for finalization code.
	///	This destructor will run only if the Dispose method 
	///	does not get called.
	///</summary> 
	~PacketCipherTransform()	//Finalize
	{
		ReleaseResources(false);
	}//destructor

	//Implement IDisposable.
	public void Dispose()
	{
		ReleaseResources(true);
	}//Dispose


	

	///<summary>
	///	Releases the resources of this instance once.
	///</summary>
	protected void ReleaseResources(bool disposing)
	{
		// Check to see if Dispose has already been called.
		if(!this._disposed)
		{
			this._disposed = true;
		}
	}//ReleaseResources


	#endregion


    #region Fields

	private AeadCipher _cipher = null;	//AES-GCM or ChaCha20-Poly1305
	private bool _encrypting = false;
	private ChaChaEngine _chacha = null; //Chacha
	private byte[] _headerKey = null; //Chacha
	private bool _encryptType = false;
	///<summary>
	///	Packet buffer that will store the intermediate packet buffer while processing.
	///</summary>
	private byte[] _packet = null;

	#endregion
}//PacketCipherTransform


}
