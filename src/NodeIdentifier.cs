using System;
using System.Security.Cryptography;
using System.Text;

namespace SshClient {
	/// <summary>
	/// The identifier of this machine that the components report as Config("NodeID").
	/// </summary>
	internal static class NodeIdentifier {
		public static string GetNodeId() {
			byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
			return ArrayHelper.jR(hash).Substring(0, 16).ToUpperInvariant();
		}

		public static string V() { return GetNodeId(); }
	}
}
