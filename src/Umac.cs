using System;
using System.Security.Cryptography;

namespace SshClient {
/**
 * UMAC, message authentication based upon universal hashing.
 * This implements a UMAC.
 * Initialization sets up the state (the AES key, subkeys to
 * the UMAC hash functions, and lookahead AES pads) and applies UHASH to
 * compress the message to a 64-bit digest.
 * 
 */
internal sealed class Umac {
	/// <summary>
	/// 2^36-5. Since 2^36 is congruent to 5 modulo this value, ReduceModulo36 can fold high bits in
	/// with a multiply by 5.
	/// </summary>
	public static Word64 ReductionModulus = new Word64(68719476731);
	/// <summary>
	/// 2^64-59. Since 2^64 is congruent to 59 modulo this, PolyMultiplyAdd folds every carry out of
	/// 64 bits into an added 59.
	/// </summary>
	public static Word64 PrimeModulus64 = new Word64(18446744073709551557L);
	public static Word64 Mask36 = new Word64(68719476735);   // For 36-bit arithmetic
	/// <summary>
	/// Equals 0x01FFFFFF01FFFFFF. Each 32-bit half of a poly key stays below 2^25, which keeps
	/// every partial product in PolyMultiplyAdd below 2^57.
	/// </summary>
	public static Word64 KeyMask = new Word64(144115183814443007L);   // For 64-bit arithmetic
    private ICryptoTransform kdfEncryptor;
    private ICryptoTransform padEncryptor;
	private byte[] pad;
	private byte[] nonceBlock;
	private int tagLength;
	private int streams;
	private UmacContext context;
	private byte[] tag;

	public Umac(){
	}

	/**
	* This method returns the current message authentication code(MAC), if any.
	* Depending upon the UMAC instance parameters, the number of bytes in this MAC may be 
	* 4, 8, 12, or 16.
	*/
	public byte[] GetTag(){
		// Returns the instance's own array, not a copy, and the next SetNonce overwrites it in
		// place, so copy it before reuse. Null before Initialize.
		return tag;
	}

	/**
	* This method initializes a UMAC instance using user-supplied parameters.<p>
	* <p>
	* This method sets up cryptographically strong internal state as required 
	* by the UMAC implementation. It is intended to be invoked once to
	* set up key-dependent state. This object may then be
	* used to compute MACs of multiple messages using the specified key.
	* <p>
	*  @param bits UMAC digest size, in bits. Allowable values are 32, 64, 96, 128 (bits)
	*  @param key AES-128 key
	*
	* @throws System.Security.Cryptography.CryptographicException - if the argument is an unsupported length 
	*/
	public void Initialize(byte[] key, int bits){
		if(bits!=32 && bits!=64 && bits!=96 && bits!=128){
			throw new CryptographicException("Unsupported UMAC Size");
		}

		this.tagLength = bits/8;
		// E.g. 96 bits gives tagLength 12 and 3 streams, each stream giving 4 tag bytes. Every
		// per-stream array below is sized from this.
		this.streams = this.tagLength/4;

		this.tag = new byte[this.tagLength];

		// Set up UMAC AES context by saving expanded encrypt-key into a ICryptoTransform object.
		// The user's key is used as an initializer. ICryptoTransform encryption context
		// in ECB mode to generate keystream with zero initial value.
		byte[] aesKey = new byte[16];
		// Only the first 16 key bytes are used. A shorter key makes Array.Copy throw
		// ArgumentException.
		System.Array.Copy(key, 0, aesKey, 0, 16);

		SymmetricAlgorithm aec = CipherFactory.b("AES"); 
	    CipherFactory.E(aec,CipherMode.ECB);
		CipherFactory.o(aec,128);
		// ECB keeps each TransformBlock independent, so DeriveKey can feed counter blocks one at a
		// time, and the zero IV plays no part in ECB. This must exist before the first DeriveKey
		// call.
		kdfEncryptor = aec.CreateEncryptor(aesKey, new byte[16]);
		
		 // Set up AET-MAC AES context
		this.nonceBlock = new byte[16];   // Initial AES-CTR value
		this.pad = new byte[16];  

		// The AES key corresponding to Key[0..15]
		byte[] cursorKey = this.DeriveKey(0, 16);
		
		// The pad cipher uses a key derived with index 0, not the caller's key. It comes from the
		// same aec object, so it is ECB as well.
		padEncryptor = aec.CreateEncryptor(cursorKey, new byte[16]);
		
		//Encrypt the initial (zero) AES-CTR value. 
		try{
			// Precomputes the pad for the zeroed nonceBlock, so ApplyPad runs AES only when the
			// compared nonce bytes differ from it.
			padEncryptor.TransformBlock(nonceBlock, 0, nonceBlock.Length, this.pad, 0);
		} catch (Exception e){
			throw new CryptographicException(e.Message);
		}

		// Set up UMAC hashing context:
		this.context = new UmacContext(this.streams);
		// 1024 bytes cover one full L1 block, and each extra stream needs 16 more because stream s
		// reads the key 16*s bytes further on. With 4 streams that is 1072 bytes; Nh128's last
		// block reads up to offset 992+79 = 1071.
		this.context.State.Nonce = this.DeriveKey(1, 1024 + (this.streams - 1)*16);
    
		// Must follow creating the context, since it clears the accumulators the context holds.
		this.ResetL1(); // Initialize state
		
		byte[] tmpx = this.DeriveKey(2, (this.streams * 8 + 4) * 8);
		for(int i = 0; i< this.streams; i++){
			// Stream i takes the 8 bytes at 24*i, e.g. 4 streams read offsets 0, 24, 48 and 72.
			this.context.PolyKeys[i] = new Word64(tmpx, i*24, 8);
			this.context.PolyKeys[i] = this.context.PolyKeys[i].And(KeyMask);
			// Each polynomial accumulator starts at 1. ResetCounters restores the same value after
			// every tag.
			this.context.Counters[i] = new Word64(1L);
		}
			
		// UMAC uses Toeplitz extension for second iteration
		// in 8-bytes per word key consumption.
		byte[] tmpy = this.DeriveKey(3, this.streams * 64);
		
		for(int j = 0; j < this.streams; j++){
			// Stream j loads the second half of its 64-byte slice, bytes 64*j+32 through 64*j+63,
			// e.g. j=0 reads offsets 32, 40, 48, 56. The last stream ends exactly at streams*64.
			context.HashKeys[j*4].LoadBytes(tmpy, ((8*j+4)*8));
			context.HashKeys[j*4+1].LoadBytes(tmpy, (((8*j+4)*8)+8));
			context.HashKeys[j*4+2].LoadBytes(tmpy, (((8*j+4)*8)+16));
			context.HashKeys[j*4+3].LoadBytes(tmpy, (((8*j+4)*8)+24));
		}
		
		for(int k = 0; k < this.streams*4; k++){
			// Keeping each key below 2^36-5 bounds InnerProduct: a 16-bit part times a key stays
			// below 2^52, so four such products sum below 2^54 and never wrap.
			this.context.HashKeys[k] = this.context.HashKeys[k].Modulo(ReductionModulus);
		}

		// 4 bytes per stream, XORed into that stream's 32-bit tag word in FinishShortMessage and
		// FinishLongMessage.
		byte[] nh = this.DeriveKey(4, this.streams * 4);
		this.context.PadBytes = nh;
	}

	/**
	* This method processes length bytes of message, copied from data[offset...offset+length-1].<p>
	* 
	* @param data byte 'block' array
	* @param offset array 'block' read index
	* @param length amount of data to read from 'block' array.
	*/
	public void Update(byte[] data, int offset, int length){
		// Totals up to 1024 bytes, including exactly 1024, stay in the L1 layer unfinished, so
		// FinalizeHash can still take the short-message path.
		if(this.context.BytesProcessed+length<=1024){
			this.L1Update(data, offset, length);
			this.context.BytesProcessed+=length;
		} else {
			// Bytes already in the open L1 block. 0 means the last full block has already gone
			// through PolyStep.
			int remainder = this.context.BytesProcessed%1024;
			// A total of exactly 1024 gives remainder 0 although the first block is still open in
			// L1. Treating it as full means fill becomes 0 and the block is finished below.
			if(this.context.BytesProcessed==1024){
				remainder=1024;
			}
			
			// Taken only when this call completes the open block. Otherwise all input goes to
			// L1Update below.
			if(remainder+length>=1024){
				if(remainder!=0){
					// E.g. 1000 bytes in the block and 100 arriving: fill = 24 completes the block
					// and 76 bytes remain.
					int fill = 1024-remainder;
					this.L1Update(data, offset, fill);

					//Reset stream length counter
					byte[] lenAppendBuf = this.L1Finish();
					this.context.BytesProcessed+=fill;
					// Each closed 1024-byte block contributes one word per stream to the
					// polynomial.
					this.PolyStep(lenAppendBuf);

					length-=fill;
					offset+=fill;
				}
				
				// Whole blocks bypass the L1 buffer. The L1 state is empty here, since L1Finish or
				// an earlier closed block left it so.
				while(length>=1024){
					byte[] lenAppendBuf = this.HashFullBlock(data, offset);
					this.context.BytesProcessed+=1024;
					length-=1024;
					offset+=1024;
					this.PolyStep(lenAppendBuf);
				}
			}
			
			// The tail, under 1024 bytes, opens the next L1 block.
			if(length>0){
				this.L1Update(data, offset, length);
				this.context.BytesProcessed+=length;
			}
		}

	}
	// iv = nonce

	/**
	* This method computes the message authentication tag (MAC).
	* Note that UMAC is based upon a Wegman-Carter construction,
	* and thus requires a unique IV/nonce value.
	* <p>
	*  @param nonce byte array. must be 8 bytes
	*
	* @throws System.Security.Cryptography.CryptographicException - if the argument is an unsupported length 
	*/
	public void SetNonce(byte[] nonce){
		// Checked before any state change, so a rejected nonce leaves the data hashed so far
		// intact.
		if(nonce.Length != 8){
			throw new CryptographicException("Unsupported nonce Size");
		}

		// Order matters. FinalizeHash writes the raw hash into tag and resets the message state,
		// then ApplyPad XORs the pad over it. Each call ends one message, and the next Update
		// starts a new one.
		this.FinalizeHash();
		this.ApplyPad(nonce);
	}

	// Finalize the UMAC computation and return tag. This finalization is
	// handled differently depending upon the amount of data processed thus far.
	// 1) Buffer has previous full-sized buffer to process.
	// 2) Buffer has partial + fresh full-size buffer to process.
	// 3) Buffer has one partial buffer to process.
	// 4) No data presented, only the initialization buffer is processed
	private void FinalizeHash(){
		byte[] lengthBuffer = null;
		
		// More than 1024 bytes means at least one block went through PolyStep.
		if(this.context.BytesProcessed>1024){
			//Case 1 and 2...
			//check for partially completed buffer. 
			if(this.context.BytesProcessed%1024 != 0){
				// Only a partly filled block is still open here. A total that is a multiple of
				// 1024 had its last block closed in Update, and finishing L1 again would hash 32
				// zero bytes as an extra word.
				lengthBuffer = this.L1Finish();
				this.PolyStep(lengthBuffer);
			}
			this.FinishLongMessage();
		} else {
			// Case 3 and 4
			lengthBuffer = this.L1Finish();
			// Messages up to 1024 bytes, empty ones included, skip the polynomial layer entirely.
			this.FinishShortMessage(lengthBuffer);
		}
	
		// Tweak to allow incremental hashing.... 
		this.ResetCounters();
	}

	// Reset the counter parameters to prepare for future UMAC calls
	private void ResetCounters(){
		this.ResetL1();
		this.context.BytesProcessed=0;
	
		// Same start value as Initialize. The tagLength tests match streams, so only existing
		// counters are touched.
		this.context.Counters[0] = new Word64(1);
		if(this.tagLength >= 8){
			this.context.Counters[1] = new Word64(1);
		}

		if(this.tagLength >= 12){
			this.context.Counters[2] = new Word64(1);
		}

		if(this.tagLength == 16){
			this.context.Counters[3] = new Word64(1);
		}
	}

	// Security constraint: For any given key, the nonce passed as an arguement
	// must never repeat. This is the Wegman-Carter security requirement.
	private void ApplyPad(byte[] nonce){
		// For 4- and 8-byte tags, consecutive nonces share one AES block, and the low bits of
		// nonce[7] select which slice of pad applies.
		int lowBitsMask=0;
		
		if(this.tagLength == 4){
			//32-bit tags
			lowBitsMask = 3;
		} else if(this.tagLength == 8){
			//64-bit tags
			lowBitsMask = 1;
		} else if(this.tagLength > 8){
			//96 and 128-bit tags
			lowBitsMask = 0;
		}

		int padIndex = 0;
		if(lowBitsMask!=0){
			// E.g. with a 4-byte tag, nonce[7] = 0x06 gives padIndex 2 and pad bytes 8..11. Nonces
			// ending in 0x04 to 0x07 all map to one AES block.
			padIndex = nonce[7] & lowBitsMask;
		}

		// Read 8 high bytes of the nonce and zero the bottom bits
		byte[] nonceHigh = new byte[4];
		System.Array.Copy(nonce, 4, nonceHigh, 0, 4);
		// Clearing the selector bits gives every nonce in one group the same counter block, so the
		// comparison below matches and AES is skipped.
		nonceHigh[3] &= (byte)(~lowBitsMask);
		// Only bytes 0..7 of nonceBlock are ever set, and bytes 8..15 stay zero. AES runs only
		// when those 8 bytes change.
		if( nonceHigh[0] != this.nonceBlock[4] || nonceHigh[1] != this.nonceBlock[5] || nonceHigh[2] != this.nonceBlock[6] || nonceHigh[3] != this.nonceBlock[7] ||
			nonce[0] != this.nonceBlock[0] || nonce[1] != this.nonceBlock[1] || nonce[2] != this.nonceBlock[2] || nonce[3] != this.nonceBlock[3])
		  {
			
			System.Array.Copy(nonce, 0, this.nonceBlock, 0, 4);
			System.Array.Copy(nonceHigh, 0, this.nonceBlock, 4, 4);   
			try {
				this.padEncryptor.TransformBlock(this.nonceBlock, 0, this.nonceBlock.Length, this.pad, 0);
			} catch (Exception e){
				throw new CryptographicException(e.Message);
			}
		}

		//The final UHASH result is XOR'd with the result of the AES operation
		// add tag length from nonce's bottom bits.  
		if(this.tagLength == 4){
			// padIndex*4 ranges from 0 to 12, so the slice stays within the 16-byte pad.
			this.tag[0] ^= this.pad[padIndex*4];
			this.tag[1] ^= this.pad[padIndex*4+1];
			this.tag[2] ^= this.pad[padIndex*4+2];
			this.tag[3]^= this.pad[padIndex*4+3];
		} else if(this.tagLength == 8){
			// padIndex is 0 or 1 here, selecting bytes 0..7 or 8..15.
			this.tag[0] ^= this.pad[(padIndex*8)];
			this.tag[1] ^= this.pad[(padIndex*8)+1];
			this.tag[2] ^= this.pad[(padIndex*8)+2];
			this.tag[3] ^= this.pad[(padIndex*8)+3];
			this.tag[4] ^= this.pad[(padIndex*8)+4];
			this.tag[5] ^= this.pad[(padIndex*8)+5];
			this.tag[6]^= this.pad[(padIndex*8)+6];
			this.tag[7]^= this.pad[(padIndex*8)+7];

		} else if(this.tagLength == 12 || this.tagLength == 16){
			// 12- and 16-byte tags use the leading bytes of pad for every nonce.
			this.tag[0] ^= this.pad[0];
			this.tag[1] ^= this.pad[1];
			this.tag[2] ^= this.pad[2];
			this.tag[3] ^= this.pad[3];
			this.tag[4] ^= this.pad[4];
			this.tag[5] ^= this.pad[5];
			this.tag[6] ^= this.pad[6];
			this.tag[7] ^= this.pad[7];
			this.tag[8] ^= this.pad[8];
			this.tag[9] ^= this.pad[9];
			this.tag[10] ^= this.pad[10];
			this.tag[11]^= this.pad[11];

			if(this.tagLength == 16){
				this.tag[12] ^= this.pad[12];
				this.tag[13] ^= this.pad[13];
				this.tag[14] ^= this.pad[14];
				this.tag[15]^= this.pad[15];
			}
		}
	}

	/// <summary>
	/// Feeds one 8-byte L1 result per stream into that stream's polynomial accumulator. data must
	/// hold streams*8 bytes, the size L1Finish and HashFullBlock return.
	/// </summary>
	private void PolyStep(byte[] data){
		Word64 marker = new Word64(0xFFFFFFFF);
		for(int i = 0; i < this.streams; i++){
			Word64 word = new Word64(data, i*8);
			// A word whose high 32 bits equal the marker is fed as two steps, PrimeModulus64-1 and
			// then word-59, rather than as one.
			if(word.ShiftRight(32).Compare(marker)==0){
				this.context.Counters[i] = this.PolyMultiplyAdd(this.context.Counters[i], this.context.PolyKeys[i], PrimeModulus64.SubtractInt32(1));
				this.context.Counters[i] = this.PolyMultiplyAdd(this.context.Counters[i], this.context.PolyKeys[i], word.SubtractInt32(59));
			} else {
				this.context.Counters[i] = this.PolyMultiplyAdd(this.context.Counters[i], this.context.PolyKeys[i], word);
			}
		}
	}

	// This is the UMAC prime multiplication function.
	// 'Numbers' are strored in Mod 2^64 format (ie. 5 = 101 in Binary)
	private Word64 PolyMultiplyAdd(Word64 accumulator, Word64 key, Word64 addend){
		// Computes accumulator*key + addend modulo 2^64-59 without 128-bit math, writing the
		// product as aH*kH*2^64 + (kH*aL + aH*kL)*2^32 + aL*kL. The result is only partly reduced
		// and may be p or more; FinishLongMessage subtracts p once.
		uint keyHigh = (uint)(key.GetValue()>>32);
		uint keyLow = (uint)(key.GetValue());
		uint accHigh = (uint)(accumulator.GetValue()>>32);
		uint accLow = (uint)(accumulator.GetValue());

		// Each product is below 2^57 because key halves are masked to 25 bits, so this sum does
		// not wrap.
		Word64 cross = Word64.ProductOf(keyHigh,accLow).Add(Word64.ProductOf(accHigh,keyLow));
		uint crossLow = (uint)cross.GetValue();
		uint crossHigh = (uint)(cross.GetValue()>>32);
		// Both the aH*kH term and crossHigh carry a factor of 2^64, which is congruent to 59, so
		// they fold in through *59. Together with aL*kL (below 2^57) the total stays under 2^63.
		Word64 result = Word64.ProductOf(keyHigh,accHigh).AddUInt32(crossHigh).MultiplyInt32(59).Add(Word64.ProductOf(accLow,keyLow));
		Word64 shifted = new Word64(((ulong)crossLow<<32));
		result = result.Add(shifted);
		
		//Overflow case
		if(result.Compare(shifted)<0){
			result = result.AddUInt32(59);
		}
		
		result = result.Add(addend);
		
		//Overflow case
		if(result.Compare(addend)<0){
			result = result.AddUInt32(59);
		}

		return result;
	}

	private void FinishLongMessage(){
		for(int i = 0; i < streams; i++){
			// The accumulator is expected below 2p, so one subtraction brings it into [0, p).
			if(context.Counters[i].Compare(PrimeModulus64)>=0){
				context.Counters[i] = context.Counters[i].Subtract(PrimeModulus64);
			}
			
			// Compute inner-product of 4 values at a time
			Word64 innerProduct = InnerProduct(context.HashKeys, i*4, context.Counters[i]);
			
			// Reduce inner-product value to 32 bits by truncating it and xor each
			// quartet as it is written back into the tag.
			
			byte[] bytes = ReduceModulo36(innerProduct).Xor(new Word64(context.PadBytes, 4*i, 4)).ToBytes();
			
			// ToBytes is big-endian, so the last 4 bytes are the low 32 bits. Stream i fills tag
			// bytes 4*i..4*i+3.
			System.Array.Copy(bytes, bytes.Length-4, tag, 4*i, 4);
		}
	}

	/// <summary>
	/// With no polynomial layer, each stream's 8-byte L1 result goes straight into InnerProduct.
	/// Stream i uses lengths bytes 8*i, keys 4*i and PadBytes 4*i, and fills tag bytes 4*i..4*i+3.
	/// </summary>
	private void FinishShortMessage(byte[] lengths){
		Word64 product;
		Word64 word = new Word64();
		word.LoadBytes(lengths,0);
		product = InnerProduct(context.HashKeys, 0, word);
		byte[] bytes = ReduceModulo36(product).Xor(new Word64(context.PadBytes, 0, 4)).ToBytes();
		System.Array.Copy(bytes, bytes.Length-4, tag, 0, 4);
		
		if(this.tagLength >= 8){
			word.LoadBytes(lengths, 8);
			product = InnerProduct(context.HashKeys, 4, word);
			bytes = ReduceModulo36(product).Xor(new Word64(context.PadBytes, 4, 4)).ToBytes();
			System.Array.Copy(bytes, bytes.Length-4, tag, 4, 4);
		}
		
		if(this.tagLength >= 12){
			word.LoadBytes(lengths, 16);
			product = InnerProduct(context.HashKeys, 8, word);
			bytes = ReduceModulo36(product).Xor(new Word64(context.PadBytes, 8, 4)).ToBytes();
			System.Array.Copy(bytes, bytes.Length-4, tag, 8, 4);
		}

		if(this.tagLength >= 16){
			word.LoadBytes(lengths, 24);
			product = InnerProduct(context.HashKeys, 12, word);
			bytes = ReduceModulo36(product).Xor(new Word64(context.PadBytes, 12, 4)).ToBytes();
			System.Array.Copy(bytes, bytes.Length-4, tag, 12, 4);
		}
	}		

	// Takes 4 64-bit values and hash them to 64-bit output.
	// Version on Toepltz hashing requires one additional 64-bit key per value.
	private Word64 InnerProduct(Word64[] keys, int offset, Word64 value){
		Word64 sum = new Word64(0);
		byte[] bytes = value.ToBytes();

		// Splits value into four big-endian 16-bit parts, and the first key pairs with the top 16
		// bits. Each product is below 2^16 * 2^36 = 2^52, so the sum of four stays below 2^54.
		sum=sum.Add(keys[offset].Multiply(new Word64(bytes, 0, 2)));
		sum=sum.Add(keys[offset+1].Multiply(new Word64(bytes, 2, 2)));
		sum=sum.Add(keys[offset+2].Multiply(new Word64(bytes, 4, 2)));
		sum=sum.Add(keys[offset+3].Multiply(new Word64(bytes, 6, 2)));
		return sum;
	}

	// Returns a number reduced modulo 2^36-5
	private Word64 ReduceModulo36(Word64 value){
		// Two shifts and one add
		Word64 reduced = value.ShiftRight(36).MultiplyInt32(5).Add(value.And(Mask36));
		// value = hi*2^36 + lo is congruent to hi*5 + lo. For InnerProduct's outputs hi is below
		// 2^18, so the sum is below 2^36 + 2^21 and one subtraction reduces it fully.
		if(reduced.Compare(ReductionModulus)>=0){
			reduced = reduced.Subtract(ReductionModulus);
		}
		// Only the low 32 bits of the residue go into the tag.
		return reduced.And(new Word64(0xFFFFFFFF));
	}

	//Returns an array streams*8 bytes in length
	private byte[] HashFullBlock(byte[] data, int offset){
		Word64[] sums = new Word64[this.streams];   // on the fly hash operations            

		// 8192 equals 1024 << 3, the bit count L1Finish adds for a full 1024-byte block. This
		// buffer seeds every stream's sum.
		int lenAppendBufferSize = 8192;
		byte[] lenAppendBuf = ArrayHelper.jn(lenAppendBufferSize);
		sums[0] = new Word64(lenAppendBuf, 0);    
		if(this.tagLength >= 8){
			sums[1] = new Word64(lenAppendBuf, 0); 
		}

		if(this.tagLength >= 12){
			sums[2] = new Word64(lenAppendBuf, 0); 
		}

		if(this.tagLength == 16){
			sums[3] = new Word64(lenAppendBuf, 0);
		}
		
		// Returns streams*8 bytes, one big-endian word per stream, the layout PolyStep reads.
		byte[] result = new byte[this.streams*8];
		// Hashes exactly 1024 bytes of data in place. The key offset is State.MessageLength, which
		// is 0 whenever Update calls this.
		switch(this.tagLength){
			case 4:
				this.Nh32(context.State.Nonce, context.State.MessageLength, data, offset, sums, 1024);
				break;
			case 8:
				this.Nh64(context.State.Nonce, context.State.MessageLength, data, offset, sums, 1024);
				break;
			case 12:
				this.Nh96(context.State.Nonce, context.State.MessageLength, data, offset, sums, 1024);
				break;
			case 16:
				this.Nh128(context.State.Nonce, context.State.MessageLength, data, offset, sums, 1024);
				break;
		}
		
		// Save result 
		System.Array.Copy(sums[0].ToBytes(), 0, result, 0, 8);
		if(this.tagLength>=8){
			System.Array.Copy(sums[1].ToBytes(), 0, result, 8, 8);
		}

		if(this.tagLength>=12){
			System.Array.Copy(sums[2].ToBytes(), 0, result, 16, 8);
		}

		if(this.tagLength==16){
			System.Array.Copy(sums[3].ToBytes(), 0, result, 24, 8);
		}
			
		return result;
	}

	private void L1Update(byte[] data, int offset, int length){
		// Feeds bytes to NH in whole 64-byte blocks and keeps the rest in State.Buffer. L1Finish
		// pads and hashes whatever is left at the end.
		int chunk;
		int buffered = this.context.State.BufferedBytes;
		if(buffered + length >= 64){
			//Try to fill partial-block buffer
			if( buffered > 0){
				// Completes the partial block first so input stays in order. chunk is 0 when the
				// buffer already holds 64 bytes.
				chunk = 64 - buffered;
				System.Array.Copy(data, offset, this.context.State.Buffer, buffered, chunk);
				this.NhHash(this.context.State.Buffer, 0, 64);
				length-=chunk;
				offset+=chunk;
				this.context.State.MessageLength+=64;
			}
			
			// Hash directly from input stream if enough bytes..(hash multiple-of-64-byte blocks only)        
			if(length > 64){
				// E.g. 200 bytes gives chunk 192, leaving 8 to buffer.
				chunk = length & ~(63);//64-byte blocks only
				this.NhHash(data, offset, chunk);
				length-=chunk;
				offset+=chunk;
				this.context.State.MessageLength+=chunk;
			}
				// Whatever was buffered has now been hashed, so the leftover is stored from
				// Buffer[0].
				buffered=0;
			}
		
		//buffer lefover input
		System.Array.Copy(data, offset, this.context.State.Buffer, buffered, length);
		// buffered + length never exceeds 64 here, so the leftover fits the 64-byte buffer.
		this.context.State.BufferedBytes=buffered + length;
	}

	// Hashes any bytes left in the L1 buffer and returns the accumulated
	// results with the message length appended
	private byte[] L1Finish(){
		int padded;
		
		byte[] buf = new byte[this.streams*8];
		if(this.context.State.BufferedBytes!=0){ //equivalent to ((BufferedBytes % 64) != 0)
			//Case 1: End of message cases....pad out multiple of 32 bytes and hash
	
			padded = (this.context.State.BufferedBytes+31) & ~(31);
			
			// Rounds up to 32 because the NH routines consume 32 bytes per iteration: 40 buffered
			// bytes become 64, and 5 become 32.
			for(int i = this.context.State.BufferedBytes; i < padded; i++){
				this.context.State.Buffer[i]=0;
			}
			
			this.NhHash(this.context.State.Buffer, 0, padded); //Pad with zeros so L1 hash input is a multiple of 32
			// Counts the real bytes, not the zero padding, so 40 buffered bytes add 40, not 64.
			this.context.State.MessageLength+=this.context.State.BufferedBytes;
			
		} else if(this.context.State.MessageLength==0){
				//Case 2: Pad out data buffer for zero length message. L1 hash
				//requires a non-empty buffer.

				padded = 32; //32byte chunks required by L1 hash
				// Nothing has been hashed in this block and NH needs at least 32 bytes, so an
				// empty message is hashed as 32 zero bytes.
				for(int i = 0; i < padded; i++){
					this.context.State.Buffer[i]=0;
				}

				// UMAC version 'zero length patch'
				//the UMAC function is called with zero bytes to process
				this.NhHash(this.context.State.Buffer, 0, padded); //Pad with zeros so L1 hash input is a multiple of 32
		}

		// Save length of entire stream to be appended after L1 hash is complete
		// 1024 bytes is the L1 block length, after this length is reset.
		int bitLength = this.context.State.MessageLength << 3;

		// Adds the block's length in bits to every stream's sum, modulo 2^64, e.g. 100 bytes add
		// 800.
		System.Array.Copy(this.context.State.Accumulators[0].AddUInt32((uint)bitLength).ToBytes(), 0, buf, 0, 8);
		if(this.tagLength>=8){
			System.Array.Copy(this.context.State.Accumulators[1].AddUInt32((uint)bitLength).ToBytes(), 0, buf, 8, 8);
		}
		if(this.tagLength>=12){
			System.Array.Copy(this.context.State.Accumulators[2].AddUInt32((uint)bitLength).ToBytes(), 0, buf, 16, 8);
		}

		if(this.tagLength==16){	
			System.Array.Copy(this.context.State.Accumulators[3].AddUInt32((uint)bitLength).ToBytes(), 0, buf, 24, 8);
		}
					
		//Reset buffers 
		this.ResetL1();
		// buf is new on each call, so the caller owns it. State has already been cleared for the
		// next L1 block.
		return buf;
	}

		//Called at the end of the data stream passed to l1. Resets some of the 
	//data stream length structures. 
	private void ResetL1(){
		this.context.State.MessageLength=0; //Zero the accumulated stream size counter
		this.context.State.BufferedBytes=0; //Zero the size of un-processed data in overflow buffer.
		
		//Clear a few key memory structures
		this.context.State.Accumulators[0].Reset();
		// Reset clears these Word64 objects in place. The NH routines always store new instances
		// in Accumulators, so these are the current sums.
		if(this.tagLength>=8){
			this.context.State.Accumulators[1].Reset();
		}

		if(this.tagLength>=12){
			this.context.State.Accumulators[2].Reset();
		}

		if(this.tagLength==16){
			this.context.State.Accumulators[3].Reset();
		}
	}

	//Runs the L1-hash (NH) core for the configured tag size. This function is
	//called for 64-byte blocks, and for the zero-padded end of the buffer.
	private void NhHash(byte[] data, int offset, int length){
		// length must be a positive multiple of 32. MessageLength doubles as the key offset, so
		// the key position follows the bytes already hashed in this L1 block.
		switch(this.tagLength){
			case 4:
				this.Nh32(context.State.Nonce, context.State.MessageLength, data, offset, context.State.Accumulators, length);
				break;
			case 8:
				this.Nh64(context.State.Nonce, context.State.MessageLength, data, offset, context.State.Accumulators, length);
				break;
			case 12:
				this.Nh96(context.State.Nonce, context.State.MessageLength, data, offset, context.State.Accumulators, length);
				break;
			case 16:
				this.Nh128(context.State.Nonce, context.State.MessageLength, data, offset, context.State.Accumulators, length);
				break;
		}
	}

	//UMAC L1-HASH-32: Returns 32 bit hash                              
	//UMAC L1-HASH subkey area.                                        
	//UMAC L1-HASH message data                                        
	//Number of bytes to hash from 'data' (must be a multiple of 32)    
	//Returned hash results. Result[0]                               
	private void Nh32(byte[] key, int keyOffset, byte[] data, int dataOffset, Word64[] results, int length){
		Word64 sum = results[0];
		// The do-while runs at least once and stops only when blocks reaches 0, so length must be
		// at least 32. E.g. length 64 gives 2 iterations.
		int blocks = length>>5;
		
		do {
			uint m0, m1, m2, m3, m4, m5, m6, m7;
			uint k0, k1, k2, k3, k4, k5, k6, k7;

			// Message words are read little-endian (byte 0 lowest), while the key words below are
			// read big-endian.
			m0 = (uint)data[dataOffset+3]<<24 & 0xFF000000 |
				(uint)data[dataOffset+2]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+1]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+0] & 0X000000FF;

			m1 = (uint)data[dataOffset+7]<<24 & 0xFF000000 |
				(uint)data[dataOffset+6]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+5]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+4] & 0X000000FF;

			m2 = (uint)data[dataOffset+11]<<24 & 0xFF000000 |
				(uint)data[dataOffset+10]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+9]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+8] & 0X000000FF;

			m3 = (uint)data[dataOffset+15]<<24 & 0xFF000000 |
				(uint)data[dataOffset+14]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+13]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+12] & 0X000000FF;

			m4 = (uint)data[dataOffset+19]<<24 & 0xFF000000 |
				(uint)data[dataOffset+18]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+17]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+16] & 0X000000FF;
			
            m5 = (uint)data[dataOffset+23]<<24 & 0xFF000000 |
				(uint)data[dataOffset+22]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+21]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+20] & 0X000000FF;
			
            m6 = (uint)data[dataOffset+27]<<24 & 0xFF000000 |
				(uint)data[dataOffset+26]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+25]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+24] & 0X000000FF;
			
            m7 = (uint)data[dataOffset+31]<<24 & 0xFF000000 |
				(uint)data[dataOffset+30]<<16 & 0X00FF0000 |
				(uint)data[dataOffset+29]<<8 & 0X0000FF00 |
				(uint)data[dataOffset+28] & 0X000000FF;

			k0 = (uint)key[keyOffset+0]<<24 & 0xFF000000 |
				(uint)key[keyOffset+1]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+2]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+3] & 0X000000FF;

			k1 = (uint)key[keyOffset+4]<<24 & 0xFF000000 |
				(uint)key[keyOffset+5]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+6]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+7] & 0X000000FF;
			

			k2 = (uint)key[keyOffset+8]<<24 & 0xFF000000 |
				(uint)key[keyOffset+9]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+10]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+11] & 0X000000FF;
			
            k3 = (uint)key[keyOffset+12]<<24 & 0xFF000000 |
				(uint)key[keyOffset+13]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+14]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+15] & 0X000000FF;
			
            k4 = (uint)key[keyOffset+16]<<24 & 0xFF000000 |
				(uint)key[keyOffset+17]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+18]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+19] & 0X000000FF;
			
            k5 = (uint)key[keyOffset+20]<<24 & 0xFF000000 |
			(uint)key[keyOffset+21]<<16 & 0X00FF0000 |
			(uint)key[keyOffset+22]<<8 & 0X0000FF00 |
			(uint)key[keyOffset+23] & 0X000000FF;

			k6 = (uint)key[keyOffset+24]<<24 & 0xFF000000 |
				(uint)key[keyOffset+25]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+26]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+27] & 0X000000FF;
			
            k7 = (uint)key[keyOffset+28]<<24 & 0xFF000000 |
				(uint)key[keyOffset+29]<<16 & 0X00FF0000 |
				(uint)key[keyOffset+30]<<8 & 0X0000FF00 |
				(uint)key[keyOffset+31] & 0X000000FF;
					
			// k+m wraps modulo 2^32. Each product of two 32-bit values is exact in 64 bits, and
			// only the running sum wraps modulo 2^64.
			sum = sum.Add(Word64.ProductOf(k0+m0,k4+m4));
			sum = sum.Add(Word64.ProductOf(k1+m1,k5+m5));
			sum = sum.Add(Word64.ProductOf(k2+m2,k6+m6));
			sum = sum.Add(Word64.ProductOf(k3+m3,k7+m7));
				
			dataOffset+=32;
			keyOffset+=32;
		} while(--blocks!=0);

		results[0] = sum;
	}

	//UMAC L1-HASH-64: Returns 64 bit hash                              
	//UMAC L1-HASH subkey area.                                        
	//UMAC L1-HASH message data                                        
	//Number of bytes to hash from 'data' (must be a multiple of 32)    
	//Returned hash results.      Result[0];Result[1]                         
	private void Nh64(byte[] key, int keyOffset, byte[] data, int dataOffset, Word64[] results, int length){

		Word64 sum0 = results[0];
		Word64 sum1 = results[1];

		int blocks = length >> 5;
		uint m0, m1, m2, m3, m4, m5, m6, m7;
	
		uint k0 = (uint)key[keyOffset+0] << 24 & 0xFF000000 |
			(uint)key[keyOffset+1] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+2] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+3] & 0X000000FF;
		
		uint k1 = (uint)key[keyOffset+4] << 24 & 0xFF000000 |
			(uint)key[keyOffset+5] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+6] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+7] & 0X000000FF;
		
		uint k2 = (uint)key[keyOffset+8] << 24 & 0xFF000000 |
			(uint)key[keyOffset+9] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+10] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+11] & 0X000000FF;
		
		uint k3 = (uint)key[keyOffset+12] << 24 & 0xFF000000 |
			(uint)key[keyOffset+13] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+14] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+15] & 0X000000FF;
		
		do {
			m0 = (uint)data[dataOffset+3] << 24 & 0xFF000000 |
				(uint)data[dataOffset+2] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+1] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+0] & 0X000000FF;
			
			m1 = (uint)data[dataOffset+7] << 24 & 0xFF000000 |
				(uint)data[dataOffset+6] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+5] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+4] & 0X000000FF;
			
			m2 = (uint)data[dataOffset+11] << 24 & 0xFF000000 |
				(uint)data[dataOffset+10] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+9] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+8] & 0X000000FF;
			
			m3 = (uint)data[dataOffset+15] << 24 & 0xFF000000 |
				(uint)data[dataOffset+14] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+13] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+12] & 0X000000FF;
			
			m4 = (uint)data[dataOffset+19] << 24 & 0xFF000000 |
				(uint)data[dataOffset+18] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+17] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+16] & 0X000000FF;

			m5 = (uint)data[dataOffset+23] << 24 & 0xFF000000 |
				(uint)data[dataOffset+22] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+21] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+20] & 0X000000FF;
			
			m6 = (uint)data[dataOffset+27] << 24 & 0xFF000000 |
				(uint)data[dataOffset+26] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+25] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+24] & 0X000000FF;
			
			m7 = (uint)data[dataOffset+31] << 24 & 0xFF000000 |
				(uint)data[dataOffset+30] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+29] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+28] & 0X000000FF;
			
			uint k4 = (uint)key[keyOffset+16] << 24 & 0xFF000000 |
				(uint)key[keyOffset+17] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+18] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+19] & 0X000000FF;
			
			uint k5 = (uint)key[keyOffset+20] << 24 & 0xFF000000 |
				(uint)key[keyOffset+21] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+22] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+23] & 0X000000FF;
			
			uint k6 = (uint)key[keyOffset+24] << 24 & 0xFF000000 |
				(uint)key[keyOffset+25] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+26] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+27] & 0X000000FF;
			
			uint k7 = (uint)key[keyOffset+28] << 24 & 0xFF000000 |
				(uint)key[keyOffset+29] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+30] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+31] & 0X000000FF;
			
			uint k8 = (uint)key[keyOffset+32] << 24 & 0xFF000000 |
				(uint)key[keyOffset+33] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+34] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+35] & 0X000000FF;
			
			uint k9 = (uint)key[keyOffset+36] << 24 & 0xFF000000 |
				(uint)key[keyOffset+37] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+38] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+39] & 0X000000FF;
			
			uint k10 = (uint)key[keyOffset+40] << 24 & 0xFF000000 |
				(uint)key[keyOffset+41] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+42] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+43] & 0X000000FF;
			
			uint k11 = (uint)key[keyOffset+44] << 24 & 0xFF000000 |
				(uint)key[keyOffset+45] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+46] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+47] & 0X000000FF;

			sum0 = sum0.Add(Word64.ProductOf(k0+m0,k4+m4));
			// The second stream uses the key shifted by 16 bytes (k4..k11 instead of k0..k7),
			// which is why each extra stream needs 16 more key bytes.
			sum1 = sum1.Add(Word64.ProductOf(k4+m0,k8+m4));
			sum0 = sum0.Add(Word64.ProductOf(k1+m1,k5+m5));
			sum1 = sum1.Add(Word64.ProductOf(k5+m1,k9+m5));
			sum0 = sum0.Add(Word64.ProductOf(k2+m2,k6+m6));
			sum1 = sum1.Add(Word64.ProductOf(k6+m2,k10+m6));
			sum0 = sum0.Add(Word64.ProductOf(k3+m3,k7+m7));
			sum1 = sum1.Add(Word64.ProductOf(k7+m3,k11+m7));
		
			// The key advances 32 bytes per block, so k8..k11 become the next block's k0..k3.
			// k4..k7 are read again at the top of the loop.
			k0 = k8;
			k1 = k9;
			k2 = k10;
			k3 = k11;
			dataOffset+=32;
			keyOffset+=32;
			
		} while(--blocks!=0);
		
		results[0] = sum0;
		results[1] = sum1;
	}
			
	//UMAC L1-HASH-96: Returns 96 bit hash                             
	//UMAC L1-HASH subkey area.                                        
	//UMAC L1-HASH message data                                        
	//Number of bytes to hash from 'data' (must be a multiple of 32)    
	//Returned hash results.  Result[0];Result[1];Result[2]      
	private void Nh96(byte[] key, int keyOffset, byte[] data, int dataOffset, Word64[] results, int length){
		Word64 sum0 = results[0];
		Word64 sum1 = results[1];
		Word64 sum2 = results[2];

		int blocks = length >> 5;
		uint m0, m1, m2, m3, m4, m5, m6, m7;

		// Make local copy of the key words, for performance
		uint k0 = (uint)key[keyOffset+0] << 24 & 0xFF000000 |
			(uint)key[keyOffset+1] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+2] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+3] & 0X000000FF;
		
		uint k1 = (uint)key[keyOffset+4] << 24 & 0xFF000000 |
			(uint)key[keyOffset+5] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+6] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+7] & 0X000000FF;
		
		uint k2 = (uint)key[keyOffset+8] << 24 & 0xFF000000 |
			(uint)key[keyOffset+9] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+10] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+11] & 0X000000FF;
		
		uint k3 = (uint)key[keyOffset+12] << 24 & 0xFF000000 |
			(uint)key[keyOffset+13] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+14] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+15] & 0X000000FF;
		
		uint k4 = (uint)key[keyOffset+16] << 24 & 0xFF000000 |
			(uint)key[keyOffset+17] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+18] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+19] & 0X000000FF;
		
		uint k5 = (uint)key[keyOffset+20] << 24 & 0xFF000000 |
			(uint)key[keyOffset+21] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+22] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+23] & 0X000000FF;
		
		uint k6 = (uint)key[keyOffset+24] << 24 & 0xFF000000 |
			(uint)key[keyOffset+25] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+26] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+27] & 0X000000FF;
		
		uint k7 = (uint)key[keyOffset+28] << 24 & 0xFF000000 |
			(uint)key[keyOffset+29] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+30] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+31] & 0X000000FF;
		
		do {
			
			m0 = (uint)data[dataOffset+3] << 24 & 0xFF000000 |
				(uint)data[dataOffset+2] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+1] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+0] & 0X000000FF;
			
			m1 = (uint)data[dataOffset+7] << 24 & 0xFF000000 |
				(uint)data[dataOffset+6] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+5] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+4] & 0X000000FF;
			
			m2 = (uint)data[dataOffset+11] << 24 & 0xFF000000 |
				(uint)data[dataOffset+10] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+9] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+8] & 0X000000FF;
			
			m3 = (uint)data[dataOffset+15] << 24 & 0xFF000000 |
				(uint)data[dataOffset+14] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+13] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+12] & 0X000000FF;
			
			m4 = (uint)data[dataOffset+19] << 24 & 0xFF000000 |
				(uint)data[dataOffset+18] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+17] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+16] & 0X000000FF;
			
			m5 = (uint)data[dataOffset+23] << 24 & 0xFF000000 |
				(uint)data[dataOffset+22] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+21] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+20] & 0X000000FF;
			
			m6 = (uint)data[dataOffset+27] << 24 & 0xFF000000 |
				(uint)data[dataOffset+26] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+25] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+24] & 0X000000FF;
			
			m7 = (uint)data[dataOffset+31] << 24 & 0xFF000000 |
				(uint)data[dataOffset+30] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+29] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+28] & 0X000000FF;
			
			uint k8 = (uint)key[keyOffset+32] << 24 & 0xFF000000 |
				(uint)key[keyOffset+33] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+34] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+35] & 0X000000FF;
			
			uint k9 = (uint)key[keyOffset+36] << 24 & 0xFF000000 |
				(uint)key[keyOffset+37] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+38] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+39] & 0X000000FF;
			
			uint k10 = (uint)key[keyOffset+40] << 24 & 0xFF000000 |
				(uint)key[keyOffset+41] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+42] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+43] & 0X000000FF;
			
			uint k11 = (uint)key[keyOffset+44] << 24 & 0xFF000000 |
				(uint)key[keyOffset+45] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+46] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+47] & 0X000000FF;
			
			uint k12 = (uint)key[keyOffset+48] << 24 & 0xFF000000 |
				(uint)key[keyOffset+49] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+50] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+51] & 0X000000FF;
			
			uint k13 = (uint)key[keyOffset+52] << 24 & 0xFF000000 |
				(uint)key[keyOffset+53] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+54] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+55] & 0X000000FF;
			
			uint k14 = (uint)key[keyOffset+56] << 24 & 0xFF000000 |
				(uint)key[keyOffset+57] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+58] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+59] & 0X000000FF;
			
			uint k15 = (uint)key[keyOffset+60] << 24 & 0xFF000000 |
				(uint)key[keyOffset+61] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+62] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+63] & 0X000000FF;
		
			sum0 = sum0.Add(Word64.ProductOf(k0+m0,k4+m4));
			sum1 = sum1.Add(Word64.ProductOf(k4+m0,k8+m4));
			sum2 = sum2.Add(Word64.ProductOf(k8+m0,k12+m4));
			
			sum0 = sum0.Add(Word64.ProductOf(k1+m1,k5+m5));
			sum1 = sum1.Add(Word64.ProductOf(k5+m1,k9+m5));
			sum2 = sum2.Add(Word64.ProductOf(k9+m1,k13+m5));
			
			sum0 = sum0.Add(Word64.ProductOf(k2+m2,k6+m6));
			sum1 = sum1.Add(Word64.ProductOf(k6+m2,k10+m6));
			sum2 = sum2.Add(Word64.ProductOf(k10+m2,k14+m6));
			
			sum0 = sum0.Add(Word64.ProductOf(k3+m3,k7+m7));
			sum1 = sum1.Add(Word64.ProductOf(k7+m3,k11+m7));
			sum2 = sum2.Add(Word64.ProductOf(k11+m3,k15+m7));
			
			// After the 32-byte key step, k8..k15 are the next block's k0..k7 and need no reload.
			k0 = k8;
			k1 = k9;
			k2 = k10;
			k3 = k11;
			k4 = k12;
			k5 = k13;
			k6 = k14;
			k7 = k15;
			
			dataOffset+=32;
			keyOffset+=32;
		} while(--blocks != 0);

		results[0] = sum0;
	    results[1] = sum1;
		results[2] = sum2;
	}

	//UMAC L1-HASH-128: Returns 128 bit hash                          
	//UMAC L1-HASH subkey area.                                       
	//UMAC L1-HASH message data                                       
	//Number of bytes to hash from 'data' (must be a multiple of 32)   
	//Returned hash results.  Result[0];Result[1];Result[2];Result[3]   
	private void Nh128(byte[] key, int keyOffset, byte[] data, int dataOffset, Word64[] results, int length){

		Word64 sum0 = results[0];
		Word64 sum1 = results[1];
		Word64 sum2 = results[2];
		Word64 sum3 = results[3];
		int blocks = length >> 5;
		uint m0, m1, m2, m3, m4, m5, m6, m7;
		
		// Make local copy of the key words, for performance
		uint k0 = (uint)key[keyOffset+0] << 24 & 0xFF000000 |
			(uint)key[keyOffset+1] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+2] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+3] & 0X000000FF;
		
		uint k1 = (uint)key[keyOffset+4] << 24 & 0xFF000000 |
			(uint)key[keyOffset+5] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+6] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+7] & 0X000000FF;
		
		uint k2 = (uint)key[keyOffset+8] << 24 & 0xFF000000 |
			(uint)key[keyOffset+9] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+10] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+11] & 0X000000FF;
		
		uint k3 = (uint)key[keyOffset+12] << 24 & 0xFF000000 |
			(uint)key[keyOffset+13] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+14] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+15] & 0X000000FF;
		
		uint k4 = (uint)key[keyOffset+16] << 24 & 0xFF000000 |
			(uint)key[keyOffset+17] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+18] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+19] & 0X000000FF;
		
		uint k5 = (uint)key[keyOffset+20] << 24 & 0xFF000000 |
			(uint)key[keyOffset+21] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+22] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+23] & 0X000000FF;
		
		uint k6 = (uint)key[keyOffset+24] << 24 & 0xFF000000 |
			(uint)key[keyOffset+25] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+26] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+27] & 0X000000FF;
		
		uint k7 = (uint)key[keyOffset+28] << 24 & 0xFF000000 |
			(uint)key[keyOffset+29] << 16 & 0X00FF0000 |
			(uint)key[keyOffset+30] << 8 & 0x0000FF00 |
			(uint)key[keyOffset+31] & 0X000000FF;
		
		do {
			
			m0 = (uint)data[dataOffset+3] << 24 & 0xFF000000 |
				(uint)data[dataOffset+2] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+1] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+0] & 0X000000FF;
			
			m1 = (uint)data[dataOffset+7] << 24 & 0xFF000000 |
				(uint)data[dataOffset+6] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+5] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+4] & 0X000000FF;
			
			m2 = (uint)data[dataOffset+11] << 24 & 0xFF000000 |
				(uint)data[dataOffset+10] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+9] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+8] & 0X000000FF;
			
			m3 = (uint)data[dataOffset+15] << 24 & 0xFF000000 |
				(uint)data[dataOffset+14] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+13] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+12] & 0X000000FF;
			
			m4 = (uint)data[dataOffset+19] << 24 & 0xFF000000 |
				(uint)data[dataOffset+18] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+17] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+16] & 0X000000FF;
			
			m5 = (uint)data[dataOffset+23] << 24 & 0xFF000000 |
				(uint)data[dataOffset+22] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+21] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+20] & 0X000000FF;
			
			m6 = (uint)data[dataOffset+27] << 24 & 0xFF000000 |
				(uint)data[dataOffset+26] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+25] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+24] & 0X000000FF;
			
			m7 = (uint)data[dataOffset+31] << 24 & 0xFF000000 |
				(uint)data[dataOffset+30] << 16 & 0X00FF0000 |
				(uint)data[dataOffset+29] << 8 & 0x0000FF00 |
				(uint)data[dataOffset+28] & 0X000000FF;
			
			uint k8 = (uint)key[keyOffset+32] << 24 & 0xFF000000 |
				(uint)key[keyOffset+33] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+34] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+35] & 0X000000FF;
			
			uint k9 = (uint)key[keyOffset+36] << 24 & 0xFF000000 |
				(uint)key[keyOffset+37] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+38] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+39] & 0X000000FF;
			
			uint k10 = (uint)key[keyOffset+40] << 24 & 0xFF000000 |
				(uint)key[keyOffset+41] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+42] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+43] & 0X000000FF;
			
			uint k11 = (uint)key[keyOffset+44] << 24 & 0xFF000000 |
				(uint)key[keyOffset+45] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+46] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+47] & 0X000000FF;
			
			uint k12 = (uint)key[keyOffset+48] << 24 & 0xFF000000 |
				(uint)key[keyOffset+49] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+50] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+51] & 0X000000FF;
			
			uint k13 = (uint)key[keyOffset+52] << 24 & 0xFF000000 |
				(uint)key[keyOffset+53] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+54] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+55] & 0X000000FF;
			
			uint k14 = (uint)key[keyOffset+56] << 24 & 0xFF000000 |
				(uint)key[keyOffset+57] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+58] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+59] & 0X000000FF;
			
			uint k15 = (uint)key[keyOffset+60] << 24 & 0xFF000000 |
				(uint)key[keyOffset+61] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+62] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+63] & 0X000000FF;
			
			uint k16 = (uint)key[keyOffset+64] << 24 & 0xFF000000 |
				(uint)key[keyOffset+65] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+66] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+67] & 0X000000FF;
			
			uint k17 = (uint)key[keyOffset+68] << 24 & 0xFF000000 |
				(uint)key[keyOffset+69] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+70] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+71] & 0X000000FF;
			
			uint k18 = (uint)key[keyOffset+72] << 24 & 0xFF000000 |
				(uint)key[keyOffset+73] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+74] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+75] & 0X000000FF;
			
			uint k19 = (uint)key[keyOffset+76] << 24 & 0xFF000000 |
				(uint)key[keyOffset+77] << 16 & 0X00FF0000 |
				(uint)key[keyOffset+78] << 8 & 0x0000FF00 |
				(uint)key[keyOffset+79] & 0X000000FF;
			
			sum0 = sum0.Add(Word64.ProductOf(k0+m0,k4+m4));
			sum1 = sum1.Add(Word64.ProductOf(k4+m0,k8+m4));
			sum2 = sum2.Add(Word64.ProductOf(k8+m0,k12+m4));
			// Stream s starts 16*s key bytes in, so the fourth stream reaches k19, up to
			// keyOffset+79.
			sum3 = sum3.Add(Word64.ProductOf(k12+m0,k16+m4));
			
			sum0 = sum0.Add(Word64.ProductOf(k1+m1,k5+m5));
			sum1 = sum1.Add(Word64.ProductOf(k5+m1,k9+m5));
			sum2 = sum2.Add(Word64.ProductOf(k9+m1,k13+m5));
			sum3 = sum3.Add(Word64.ProductOf(k13+m1,k17+m5));
			
			sum0 = sum0.Add(Word64.ProductOf(k2+m2,k6+m6));
			sum1 = sum1.Add(Word64.ProductOf(k6+m2,k10+m6));
			sum2 = sum2.Add(Word64.ProductOf(k10+m2,k14+m6));
			sum3 = sum3.Add(Word64.ProductOf(k14+m2,k18+m6));
			
			sum0 = sum0.Add(Word64.ProductOf(k3+m3,k7+m7));
			sum1 = sum1.Add(Word64.ProductOf(k7+m3,k11+m7));
			sum2 = sum2.Add(Word64.ProductOf(k11+m3,k15+m7));
			sum3 = sum3.Add(Word64.ProductOf(k15+m3,k19+m7));
		
			k0 = k8;
			k1 = k9;
			k2 = k10;
			k3 = k11;
			k4 = k12;
			k5 = k13;
			k6 = k14;
			k7 = k15;
		
			dataOffset+=32;
			keyOffset+=32;
		} while(--blocks != 0);

		results[0] = sum0;
	    results[1] = sum1;
		results[2] = sum2;
		results[3] = sum3;
	}

	// Runs AES over a counter block to derive 'length' bytes of key material
	//Pad index marked in the counter block
	//Number of bytes requested.                 
	private byte[] DeriveKey(int index, int length){
		// collects the derived bytes
	    ByteWriter output = new ByteWriter();
		int counter = 1;
		byte[] IV = new byte[16];
		byte[] oBuf = new byte[16];

		// Byte 7 separates the uses in Initialize (0 pad key, 1 L1 key, 2 poly keys, 3
		// inner-product keys, 4 pad bytes), so each request gets its own keystream.
		IV[7] = (byte)(index);   // Mark pad by reserved Width
		IV[15] = (byte)(counter);   // Initialize IV Counter
		
		// Only byte 15 counts, and its byte cast wraps after 255 blocks (4080 bytes), so requests
		// must stay below that. The largest here is 1072 bytes, 67 blocks.
		while(length>=16){
			try{
    			// kdfEncryptor is ECB, so each counter block is encrypted on its own and the
    			// output does not depend on earlier calls.
    			this.kdfEncryptor.TransformBlock(IV, 0, 16, oBuf, 0);
			} catch (Exception e){
				throw new CryptographicException(e.Message);
			}
			
			output.H(oBuf, 0, 16);
				
			// Only the low byte of the counter is incremented.
			IV[15] = (byte)(++counter);
			length-=16;
		}

		// Pad with extra bytes if number of pad bytes
		// requested is not a multiple of AES block size
		if(length > 0){
			try{
				// A partial tail uses the leading bytes of one more block, e.g. length 4 yields
				// the first 4 bytes of block 1.
				this.kdfEncryptor.TransformBlock(IV, 0, 16, oBuf, 0);
			} catch (Exception e){
				throw new CryptographicException(e.Message);
			}

			output.H(oBuf, 0, length);
		}
		return output.c();
   	}
}
}
