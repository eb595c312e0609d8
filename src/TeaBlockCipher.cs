/*
 * Static helpers for a 64-bit block cipher that works on two big-endian 32-bit halves: they load a
 * 16-byte key into four words, then encrypt or decrypt one 8-byte block in place.
 */
namespace SshClient {
internal sealed class TeaBlockCipher : TeaAlgorithm {
		private static uint ReadUInt32(byte[] data, int offset){
			return (uint)data[offset] << 24 & 0xFF000000 |
				(uint)data[offset+1] << 16 & 0X00FF0000 |
				(uint)data[offset+2] << 8 & 0x0000FF00 |
				(uint)data[offset+3] & 0X000000FF;
		}

		private static void WriteUInt32(uint value, byte[] data, int offset){
			data[offset] = (byte)(value >> 24);
			data[offset+1] = (byte)(value >> 16);
			data[offset+2] = (byte)(value >> 8);
			data[offset+3] = (byte)value;
		}
		
		internal static void LoadKey (byte[] keyBytes, uint[] key){
			for(int i = 0; i < 4; i++){
				key[i] = ReadUInt32(keyBytes, i*4);
			}
		}

		/// <summary>
		/// Each round mixes v1 into v0 using key word sum&amp;3, adds delta, then mixes v0 into v1
		/// using key word (sum&gt;&gt;11)&amp;3. Variant 0 parses as
		/// (v&lt;&lt;4)^((v&gt;&gt;5)+v)^(sum+key); any other variant parses as
		/// ((v&lt;&lt;4^v&gt;&gt;5)+v)^(sum+key).
		/// </summary>
		internal static void EncryptBlock (byte[] block, uint[] key, int rounds, int variant){
			uint delta = (uint)2654435769; // delta
			uint sum=0;
			uint v0 = ReadUInt32(block, 0);
			uint v1 = ReadUInt32(block, 4);
			
			if(variant==0){
				for (int i = 0; i < rounds; i++) {
					v0 += v1 << 4 ^ (v1 >> 5) + v1 ^ sum + key[sum & 3];
					sum += delta;
					v1 += v0 << 4 ^ (v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
				}
			} else {
				for (int i = 0; i < rounds; i++) {
					v0 += (v1 << 4 ^ v1 >> 5) + v1 ^ sum + key[sum & 3];
					sum += delta;
					v1 += (v0 << 4 ^ v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
				}
			}
			WriteUInt32(v0, block, 0);
			WriteUInt32(v1, block, 4);	
		}
		
		internal static void DecryptBlock (byte[] block, uint[] key, int rounds, int variant){
			uint delta = (uint)2654435769;
			// The sum starts where encryption ends: after n rounds of adding delta it is delta*n,
			// wrapping mod 2^32, and the loop then undoes the rounds in reverse order.
			uint sum = (rounds == 32)?(uint)3337565984:(uint)(delta*rounds);
			
			uint v0 = ReadUInt32(block, 0);
			uint v1 = ReadUInt32(block, 4);
			if(variant==0){
				for (int i = 0; i < rounds; i++) {
					v1 -= v0 << 4 ^ (v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
					sum -= delta;
					v0 -= v1 << 4 ^ (v1 >> 5) + v1 ^ sum + key[sum & 3];
				}
			} else {
				for (int i = 0; i < rounds; i++) {
					v1 -= (v0 << 4 ^ v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
					sum -= delta;
					v0 -= (v1 << 4 ^ v1 >> 5) + v1 ^ sum + key[sum & 3];
				}
			}
			WriteUInt32(v0, block, 0);
			WriteUInt32(v1, block, 4);
		}
}
}
