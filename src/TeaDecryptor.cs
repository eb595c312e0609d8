/*
 * Decrypting transform that loads the 16-byte key once, then runs the block routine chosen by mode
 * on each 8-byte block.
 */
using System.Security.Cryptography;

namespace SshClient {
internal sealed class TeaDecryptor : BlockDecryptorBase {
		private uint[] key = new uint[4];
		private int rounds = 32;
		private int variant = 0;

		internal TeaDecryptor(byte[] keyBytes, byte[] iv, CipherMode mode, PaddingMode padding, int roundCount, int variantValue, int feedbackSize):base(iv, 8, 8, mode, padding, feedbackSize)
		{
			TeaBlockCipher.LoadKey(keyBytes, this.key);
			rounds = roundCount;
			variant = variantValue;

			this.bzp = true;
			this.bzq = true;
		}

		protected override void DecryptBlock(){
			// CFB and OFB build a keystream by encrypting feedback, so decryption in these modes
			// also calls EncryptBlock.
			if(bzu != CipherMode.CFB && bzu != CipherMode.OFB){
				TeaBlockCipher.DecryptBlock(this.O, this.key, rounds, variant);
			} else {
				TeaBlockCipher.EncryptBlock(this.O, this.key, rounds, variant);
			}
		}
}
}
