using System;

namespace SshClient
{
	/// <summary>
	/// Constants shared by the protocol classes: the empty byte array, the line end of SCP
	/// control lines, and the operating system they run on.
	/// </summary>
	internal class ProtocolConstants
	{
		public static readonly byte[] i = new byte[0];

		/// <summary>The SCP line end, as text (p, j) and as bytes (q, c).</summary>
		public static readonly string p = "\n";

		public static readonly string j = p;

		public static readonly byte[] q = new byte[] { 10 };

		public static readonly byte[] c = q;

		/// <summary>The operating system's name, for error messages.</summary>
		public static string H()
		{
			return Environment.OSVersion.Platform.ToString();
		}

		/// <summary>The operating system's major version.</summary>
		public static int U()
		{
			return Environment.OSVersion.Version.Major;
		}
	}
}
