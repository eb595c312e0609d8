using System;

namespace SshClient {
/**
*	A 64-bit unsigned integer class.
*/

internal sealed class Word64 {
	/// <summary>
	/// Arithmetic methods return a new Word64 and leave this one unchanged. Only the constructors,
	/// LoadBytes and Reset write value in place, so an instance shared through an array sees only
	/// those changes.
	/// </summary>
	private ulong value;

	/**
	*	Class constructor, backed by 64-bit native unsigned type
	*/
	public Word64(){
		value = (ulong)0;
	}

	/**
	*	Class constructor, initialized with native unsigned type
	*/
	public Word64(ulong initial){
		value = initial;
	}

	/**
	*	Class constructor, representing a binary value in a byte array.
	*	Assumes binary value is stored in big-endian order and represents an 8-byte value.
	*	Implicitly bounds checked.
	*/
	public Word64(byte[] data, int offset):this(data, offset, 8){
	}

	/**
	*	Class constructor, representing a binary value in a byte array.
	*	Assumes binary value is stored in big-endian order and represents a length-byte value.
	*	Limited to a maximum of 8 bytes.
	*	Implicitly bounds checked.
	*/
	public Word64(byte[] data, int offset, int length){
		value = (ulong)ArrayHelper.jY(data, offset, length);
	}

	/**
	*	Method for loading from a binary-encoded byte array.
	*	Assumes binary value is stored in big-endian order and  requires an 8-byte value. 
	*	Explicit bounds checking required in caller, if necessary.
	*/
	public void LoadBytes(byte[] data, int offset){
		LoadBytes(data, offset, 8);
	}

	/**
	*	Method for loading from a binary-encoded byte array.
	*	Assumes binary value is stored in big-endian order and requires a length-byte value. 
	*	Explicit bounds checking required in caller, if necessary.
	*/
	public void LoadBytes(byte[] data, int offset, int length){
		value = (ulong)ArrayHelper.jY(data, offset, length);
	}

	/**
	*	Method for converting to a 8-byte binary-encoded byte array.
	*/
	public byte[] ToBytes(){
		// Big-endian: 0x0102030405060708 becomes {01,02,03,04,05,06,07,08}, so callers wanting the
		// low 32 bits take bytes 4..7.
		var ret = new byte[8];
		ret[7] = (byte)((value)&0xFF);
		ret[6] = (byte)((value >> 8)&0xFF);
		ret[5] = (byte)((value >> 16)&0xFF);
		ret[4] = (byte)((value >> 24)&0xFF);
		ret[3] = (byte)((value >> 32)&0xFF);
		ret[2] = (byte)((value >> 40)&0xFF);
		ret[1]= (byte)((value >> 48)&0xFF);
		ret[0] = (byte)((value >> 56)&0xFF);
		return ret;
	}

	/**
	*	Method for returning the underlying native representation.
	*/
	public ulong GetValue(){
		return this.value;
	}

	/**
	*	Clear the number, setting it to zero.
	*/
	public void Reset(){
		this.value = 0;
	}

	/**
	*	Add two numbers and return the result. Result will wrap on overflow.
	*/
	public Word64 Add(Word64 other){
		Word64 ret = new Word64();
		ret.value = this.value+other.value;
		return ret;
	}

	/**
	*	Add uint to number and return the result. Result will wrap on overflow.
	*/
	public Word64 AddUInt32(uint other){
		Word64 ret = new Word64();
		ret.value = this.value+other;
		return ret;
	}

	/**
	*	Subtract a number from this number and return the results. Result will wrap on underflow.
	*/
	public Word64 Subtract(Word64 other){
		Word64 ret = new Word64();
		ret.value = this.value-other.value;
		return ret;
	}

	/**
	*	Subtract an int from a number and return the results. Result will wrap on underflow.
	*/
	public Word64 SubtractInt32(int other){
		Word64 ret = new Word64();
		// A negative int is sign-extended by the cast, so SubtractInt32(-1) adds 1, modulo 2^64.
		ret.value = this.value-(ulong)other;
		return ret;
	}

	/**
	*	Multiply two numbers and return the result. Result will wrap on overflow.
	*/
	public Word64 Multiply(Word64 other){
		Word64 ret = new Word64();
		ret.value = this.value*other.value;
		return ret;
	}

	/**
	*	Multiply a number by an int and return the result. Result will wrap on overflow.
	*/
	public Word64 MultiplyInt32(int other){
		Word64 ret = new Word64();
		// A negative multiplier is sign-extended first, so MultiplyInt32(-1) yields 2^64 minus the
		// value (0 stays 0).
		ret.value = this.value*(ulong)other;
		return ret;
	}

	/**
	*	Returns the result of multiplying two uints. Result is 64-bit unsigned.
	*/
	public static Word64 ProductOf(uint first, uint second){
		Word64 ret = new Word64();
		// Widening before multiplying keeps the whole product. (2^32-1)^2 = 2^64 - 2^33 + 1 still
		// fits, so this never wraps.
		ret.value = (ulong)first*second;
		return ret;
	}

	/**
	*	Divides one number by another and returns the remainder. 
	*/
	public Word64 Modulo(Word64 other){
		Word64 ret = new Word64();
		// Throws DivideByZeroException when other is zero.
		ret.value = this.value%other.value;
		return ret;
	}

	/**
	*	Shifts right by a specified number of bits and returns the result.
	*/
	public Word64 ShiftRight(int bits){
		Word64 ret = new Word64();
		// C# uses only the low 6 bits of the count, so ShiftRight(64) returns the value unchanged
		// rather than zero.
		ret.value = this.value>>bits;
		return ret;
	}

	/**
	*	Performs a logical AND operation of two numbers and returns the result.
	*/
	public Word64 And(Word64 other){
		Word64 ret = new Word64();
		ret.value = this.value & other.value;
		return ret;
	}

	/**
	*	Performs a logical Exclusive OR (XOR) operation of two numbers and returns the result.
	*/
	public Word64 Xor(Word64 other){
		Word64 ret = new Word64();
		ret.value = this.value ^ other.value;
		return ret;
	}

	/**
	*	Compares two numbers and returns an integer that indicates their relative magnitude:<p>
	*		>0 if a > b<p>
	*		<0 if a < b<p>
	*		=0 if a = b<p>
	*
	*/
	public int Compare(Word64 other){
		// ulong.CompareTo returns -1, 0 or 1, and callers test only the sign.
		return this.value.CompareTo(other.value);
	}
		
	/**
	*	Returns the hex representation of a number as a string.
	*/
	public override string ToString(){
		byte[] bytes = this.ToBytes();
		return ArrayHelper.jR(bytes);
	}
}
}
