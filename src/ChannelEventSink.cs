namespace SshClient
{
	/// <summary>
	/// The owner of a ChannelBase engine that takes its events: Connected, ConnectionStatus,
	/// Disconnected, Error and the command's or shell's Stdout and Stderr.
	/// </summary>
	internal interface ChannelEventSink
	{
		void FireConnected(int statusCode, string description);

		void FireConnectionStatus(string connectionEvent, int statusCode, string description);

		void FireDisconnected(int statusCode, string description);

		void FireError(int errorCode, string description);

		void FireStderr(byte[] text);

		void FireStdout(byte[] text);
	}
}
