/*
 * Maps SSH cipher and MAC algorithm names to sizes in bytes through static lookups. Cipher names
 * must match exactly, using the ordinal, case-sensitive string.Equals. MAC names match by prefix,
 * so a suffixed variant gets the size of its base name. Any name not listed throws SshException
 * 1005 instead of returning a default.
 */
using System;
using System.Security.Cryptography;

namespace SshClient
{
	/// <summary>
	/// Block and key sizes of the supported algorithms.
	/// </summary>
	internal sealed class AlgorithmKeySizes {

	#region Public Static Methods

		/// <summary>
		/// Returns the block length in bytes. AES in CBC or CTR mode gives 16. 3DES, CAST128,
		/// Blowfish and chacha20-poly1305 give 8. The arcfour stream ciphers give 0, and the two
		/// GCM names give 12.
		/// </summary>
		public static int GetCipherBlockSize(string algorithm) {
			if (algorithm.Equals("aes256-cbc") ||
				algorithm.Equals("aes256-ctr") ||
				algorithm.Equals("aes192-cbc") ||
				algorithm.Equals("aes192-ctr") ||
				algorithm.Equals("aes128-cbc") ||
				algorithm.Equals("aes128-ctr"))
				return 16;
			else if (algorithm.Equals("3des-cbc") ||
				algorithm.Equals("3des-ctr"))
				return 8;
			else if (algorithm.Equals("cast128-cbc"))
				return 8;
			else if (algorithm.Equals("blowfish-cbc"))
				return 8;

			else if (algorithm.Equals("arcfour") ||
				algorithm.Equals("arcfour128") ||
				algorithm.Equals("arcfour256"))
				return 0;
			else if (algorithm.Equals("aes128-gcm@openssh.com") ||
				algorithm.Equals("aes256-gcm@openssh.com"))
				return 12;
			else if (algorithm.Equals("chacha20-poly1305@openssh.com"))
				return 8;
			else
			{
				// The message quotes the rejected name, and the code 1005 is the same one the
				// key-size lookups throw.
				string strEx = "Cipher algorithm \"" + algorithm + "\" not supported.";
				throw new SshException(1005, strEx);
			}
		}

		/// <summary>
		/// For AES and arcfour256 the result is the bit count in the name divided by eight, so
		/// aes192-ctr gives 24. 3DES also takes 24, chacha20-poly1305 takes 64, and the other
		/// listed names take 16.
		/// </summary>
		public static int GetCipherKeySize(string algorithm) {
			if (algorithm.Equals("aes256-cbc") || algorithm.Equals("aes256-ctr") ||
				algorithm.Equals("aes256-gcm@openssh.com"))
				return 32;
			else if (algorithm.Equals("aes192-cbc") || algorithm.Equals("aes192-ctr"))
				return 24;
			else if (algorithm.Equals("aes128-cbc") || algorithm.Equals("aes128-ctr") ||
				algorithm.Equals("aes128-gcm@openssh.com"))
				return 16;
			else if (algorithm.Equals("3des-cbc") ||
				algorithm.Equals("3des-ctr"))
				return 24;
			else if (algorithm.Equals("cast128-cbc"))
				return 16;
			else if (algorithm.Equals("blowfish-cbc"))
				return 16;
			else if (algorithm.Equals("arcfour") || algorithm.Equals("arcfour128"))
				return 16;
			else if (algorithm.Equals("arcfour256"))
				return 32;
			else if (algorithm.Equals("chacha20-poly1305@openssh.com"))
				return 64;
			else
			{
				string strEx = "Cipher algorithm \"" + algorithm + "\" not supported.";
				throw new SshException(1005, strEx);
			}
		}
		
		public static int GetMacKeySize(string algorithm, bool etm) {
			if (algorithm.StartsWith("hmac-sha1", StringComparison.Ordinal))
				return 20;
			else if (algorithm.StartsWith("hmac-md5", StringComparison.Ordinal))
				return 16;
			else if (algorithm.StartsWith("hmac-sha2-256", StringComparison.Ordinal))
				return 32;
			else if (algorithm.StartsWith("hmac-sha2-512", StringComparison.Ordinal))
				return 64;
			else if (algorithm.StartsWith("hmac-ripemd160", StringComparison.Ordinal))
				return 20;
			else if (algorithm.StartsWith("umac-", StringComparison.Ordinal))
				return 16;
			else
			{
				string strEx = "HMAC algorithm \"" + algorithm + "\" not supported.";
				throw new SshException(1005, strEx);
			}
		}


	#endregion

		/// <summary>
		/// Every lookup is static, so an instance holds no state.
		/// </summary>
		public AlgorithmKeySizes() {
		}

	}

}
