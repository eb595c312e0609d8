namespace SshClient
{
	/// <summary>
	/// The owner of an SshClientSession that takes its connection and channel events
	/// (Connected, ConnectionStatus, Disconnected, Error and the SSHChannel* events).
	/// </summary>
	internal interface ConnectionEventSink
	{
		void FireConnected(int statusCode, string description);

		void FireConnectionStatus(string connectionEvent, int statusCode, string description);

		void FireDisconnected(int statusCode, string description);

		void FireError(int errorCode, string description);

		void FireSSHChannelClosed(string channelId);

		void FireSSHChannelData(string channelId, byte[] channelData);

		void FireSSHChannelEOF(string channelId);

		void FireSSHChannelOpened(string channelId);

		void FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept);

		void FireSSHChannelReadyToSend(string channelId);

		void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success);

		void FireSSHChannelRequested(string channelId, string requestType, byte[] packet);
	}
}
