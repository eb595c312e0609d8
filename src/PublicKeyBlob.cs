using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SshClient {
// A big integer (DH values, key numbers) over System.Numerics.BigInteger.
internal sealed class PublicKeyBlob {
  private readonly BigInteger value;

  private PublicKeyBlob(BigInteger value) {
    this.value = value;
  }

  // The integer with the given sign (1, 0 or -1) and big-endian magnitude.
  public PublicKeyBlob(int sign, byte[] magnitude) {
    byte[] little = new byte[magnitude.Length + 1];
    for (int i = 0; i < magnitude.Length; i++) little[i] = magnitude[magnitude.Length - 1 - i];
    BigInteger number = new BigInteger(little);
    value = sign < 0 ? -number : (sign == 0 ? BigInteger.Zero : number);
  }

  // The integer written as digits in the given radix (2 to 36), with an optional leading '-'.
  public PublicKeyBlob(string digits, int radix) {
    bool negative = digits.StartsWith("-", StringComparison.Ordinal);
    if (negative) digits = digits.Substring(1);
    BigInteger number = BigInteger.Zero;
    if (radix == 16) {
      number = BigInteger.Parse("0" + digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    } else if (radix == 10) {
      number = BigInteger.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
    } else {
      foreach (char c in digits) {
        int digit = Convert.ToInt32(c.ToString(), 36);
        if (digit >= radix) throw new FormatException("Invalid digit for radix " + radix + ": " + c);
        number = number * radix + digit;
      }
    }
    value = negative ? -number : number;
  }

  // The SSH mpint body: big-endian two's complement, shortest form; zero gives no bytes.
  public byte[] ToByteArray() {
    if (value.IsZero) return new byte[0];
    byte[] little = value.ToByteArray();
    Array.Reverse(little);
    return little;
  }

  // Same as ToByteArray.
  public byte[] b() {
    return ToByteArray();
  }

  // The number of bits of the magnitude, without the sign bit.
  public int BitLength() {
    BigInteger number = BigInteger.Abs(value);
    if (number.IsZero) return 0;
    byte[] little = number.ToByteArray();
    int top = little.Length - 1;
    if (little[top] == 0) top--;
    int bits = top * 8;
    for (int b = little[top]; b != 0; b >>= 1) bits++;
    return bits;
  }

  // Same as BitLength.
  public int J() {
    return BitLength();
  }

  // this^exponent mod modulus.
  public PublicKeyBlob ModPow(PublicKeyBlob exponent, PublicKeyBlob modulus) {
    return new PublicKeyBlob(BigInteger.ModPow(value, exponent.value, modulus.value));
  }

  // Same as ModPow.
  public PublicKeyBlob b(PublicKeyBlob exponent, PublicKeyBlob modulus) {
    return ModPow(exponent, modulus);
  }

  // The digits in the given radix (2 to 36), lower case, with a leading '-' when negative.
  public string ToRadixString(int radix) {
    if (radix == 10) return value.ToString(CultureInfo.InvariantCulture);
    BigInteger number = BigInteger.Abs(value);
    if (number.IsZero) return "0";
    StringBuilder text = new StringBuilder();
    while (!number.IsZero) {
      int digit = (int)(number % radix);
      text.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[digit]);
      number /= radix;
    }
    if (value.Sign < 0) text.Insert(0, '-');
    return text.ToString();
  }
}
}
