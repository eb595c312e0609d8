/*
 * Per-message L1 hash state: a 64-byte carry buffer with its fill count, the length hashed so far,
 * and one accumulator per stream.
 */
using System;

namespace SshClient {
/**
*	UHASH context
*/
internal sealed class HashState {
	/// <summary>
	/// Umac.Initialize fills this with derived key bytes; it stays null until then.
	/// </summary>
	public byte[] Nonce;
	public byte[] Buffer;
	public int BufferedBytes;
	public int MessageLength;
	public Word64[] Accumulators;

    public HashState(int streams) {
		Nonce = null;
		Buffer = new byte[64];
		BufferedBytes = 0;
		MessageLength = 0;
		Accumulators = new Word64[streams];
        for (int i = 0; i < streams; i++) {
        	Accumulators[i] = new Word64();
		}
	}
}
}
