/*
 * Configures a cipher with 64-bit blocks and 128-bit keys (CBC, no padding, 64 rounds by default),
 * and passes its round count and variant to each encryptor and decryptor it creates.
 */
using System.Security.Cryptography;

namespace SshClient {
internal class TeaAlgorithm : CipherAlgorithmBase {
	private int rounds = 0;
	private int variant = 0;
	public TeaAlgorithm() {
		LegalKeySizesValue =  new KeySizes[]{ new KeySizes(128,128,0) };
		LegalBlockSizesValue =  new KeySizes[]{ new KeySizes(64,64,0) };
		rounds = 64;
		BlockSizeValue = 64;
		FeedbackSizeValue = 64;
		KeySizeValue = 128;
		ModeValue = CipherMode.CBC;
		PaddingValue = PaddingMode.None;
	}

	public override void GenerateKey() {
		this.D(CipherFactory.S(KeySizeValue/8));
	}

	public override void GenerateIV() {
		this.BD(CipherFactory.S(BlockSizeValue/8));
	}

	/// <summary>
	/// Only transforms created after this call see the new count, because each one copies the count
	/// when it is built.
	/// </summary>
	public void SetRounds(int count){
		this.rounds = count;
	}

	/// <summary>
	/// Zero selects the first round grouping in TeaBlockCipher; any other value selects the second.
	/// </summary>
	public void SetVariant(int value){
		this.variant = value;
	}

	public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv){
		return new TeaDecryptor(key, iv, ModeValue, PaddingValue, this.rounds, this.variant, FeedbackSizeValue);
	}		
		
	public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv){
		return new TeaEncryptor(key, iv, ModeValue, PaddingValue, this.rounds, this.variant, FeedbackSizeValue);
	}
}
}
