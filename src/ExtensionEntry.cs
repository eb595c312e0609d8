using System;
using System.IO;

namespace SshClient
{
	/// <summary>
	/// A DER element builder: pS adds an OBJECT IDENTIFIER, n an OCTET STRING and pH a built
	/// element. After rA() the elements are wrapped in a SEQUENCE; without it rU() returns them as
	/// they are (one OID alone gives the DER OID used by GSS-API).
	/// </summary>
	internal class ExtensionEntry
	{
		private bool sequence = false;

		private MemoryStream content = new MemoryStream();

		/// <summary>Makes this element a SEQUENCE of the elements added.</summary>
		public void rA()
		{
			sequence = true;
		}

		/// <summary>Adds an OBJECT IDENTIFIER given in dotted form, such as "1.2.840.113554.1.2.2".</summary>
		public void pS(string oid)
		{
			string[] parts = oid.Split('.');
			MemoryStream body = new MemoryStream();
			WriteBase128(body, ulong.Parse(parts[0]) * 40 + (parts.Length > 1 ? ulong.Parse(parts[1]) : 0));
			for (int i = 2; i < parts.Length; i++)
				WriteBase128(body, ulong.Parse(parts[i]));
			WriteElement(content, 0x06, body.ToArray());
		}

		/// <summary>Adds an OCTET STRING.</summary>
		public void n(byte[] data)
		{
			WriteElement(content, 0x04, data);
		}

		/// <summary>Adds an element built by another ExtensionEntry.</summary>
		public void pH(ExtensionEntry entry)
		{
			byte[] encoded = entry.rU();
			content.Write(encoded, 0, encoded.Length);
		}

		/// <summary>Returns the DER encoding.</summary>
		public byte[] rU()
		{
			if (!sequence)
				return content.ToArray();
			MemoryStream result = new MemoryStream();
			WriteElement(result, 0x30, content.ToArray());
			return result.ToArray();
		}

		private static void WriteBase128(MemoryStream output, ulong value)
		{
			byte[] buffer = new byte[10];
			int count = 0;
			do
			{
				buffer[count++] = (byte)(value & 0x7F);
				value >>= 7;
			} while (value != 0);
			for (int i = count - 1; i >= 0; i--)
				output.WriteByte((byte)(buffer[i] | (i > 0 ? 0x80 : 0)));
		}

		private static void WriteElement(MemoryStream output, byte tag, byte[] value)
		{
			output.WriteByte(tag);
			int length = value.Length;
			if (length < 128)
			{
				output.WriteByte((byte)length);
			}
			else
			{
				int bytes = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
				output.WriteByte((byte)(0x80 | bytes));
				for (int i = bytes - 1; i >= 0; i--)
					output.WriteByte((byte)(length >> (8 * i)));
			}
			output.Write(value, 0, value.Length);
		}
	}
}
