namespace SshClient
{
	/// <summary>
	/// The owner of an SshClientSession that takes its authentication and log events
	/// (SSHCustomAuth, SSHServerAuthentication, SSHStatus, Log, SSHKeyboardInteractive).
	/// </summary>
	internal interface IComponentHost
	{
		void FireLog(int logLevel, string message, string logType);

		void FireSSHCustomAuth(string[] packet);

		void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse);

		void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept);

		void FireSSHStatus(string message);
	}
}
