/*
 * Encrypting transform that copies the key words, round count and variant at construction, then
 * encrypts each 8-byte block in place.
 */
using System.Security.Cryptography;

namespace SshClient {
internal sealed class TeaEncryptor : BlockEncryptorBase {
		private uint[] key = new uint[4];
		private int rounds = 32;
		private int variant = 0;

		internal TeaEncryptor(byte[] keyBytes, byte[] iv, CipherMode mode, PaddingMode padding, int roundCount, int variantValue, int feedbackSize):base(iv, 8, 8, mode, padding, feedbackSize)
		{
			TeaBlockCipher.LoadKey(keyBytes, key);
			// Replaces the field default of 32 with the count passed by TeaAlgorithm, which is 64
			// unless SetRounds changed it.
			rounds = roundCount;
			variant = variantValue;
			
			this.bzp = true;
			this.bzq = true;
		}

		// XTEA version of inner Encrypt_Transform
		protected override void EncryptBlock(){
			TeaBlockCipher.EncryptBlock(this.O, key, rounds, variant);
		}
}
}
