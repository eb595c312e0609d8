using System.Threading.Tasks;

namespace SshClient
{
	/// <summary>
	/// What a ChannelHandler asks of its owner: the state of the SSH session under its channel
	/// (key exchange done, rekey running, compression), the Error event, and the events of the
	/// forwarded connection itself.
	/// </summary>
	internal interface ChannelEventSink2
	{
		bool IsKexComplete();

		bool IsConnected3();

		bool GetCompressionEnabled();

		void NotifyStatus(int code, string text);

		void FireDataIn(ChannelHandler connection, byte[] text, bool eol);

		Task FireDisconnectedAsync(ChannelHandler connection, int statusCode, string description);

		void FireError(ChannelHandler connection, int errorCode, string description);
	}
}
