/*
 * Key and running state shared by the UMAC streams: for each stream a polynomial key, a counter
 * and four hash keys, plus pad bytes and a byte count.
 */
namespace SshClient {
/**
*	Internal State, used for the 'tag' (UMAC) computation.
*/

internal sealed class UmacContext {
	public HashState State;
	public Word64[] PolyKeys;
	public Word64[] Counters;
	public Word64[] HashKeys;
	public byte[] PadBytes;
	public int BytesProcessed;

	public UmacContext(int streams) {
		State = new HashState(streams);
		PolyKeys = new Word64[streams];
		Counters = new Word64[streams];
		for(int i = 0; i < streams; i++){
			PolyKeys[i] = new Word64();
			Counters[i] = new Word64();
		}

		HashKeys = new Word64[streams*4];
		for(int j = 0; j < streams*4; j++){
			HashKeys[j] = new Word64();
		}

		// Four bytes per stream, XORed into that stream's 4-byte tag quarter.
		PadBytes = new byte[streams*4];
		BytesProcessed = 0;
	}
}
}
