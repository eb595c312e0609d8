using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// An open SSH channel of a component.
	/// </summary>
	public class SSHChannel {
		private readonly string channelId;
		private readonly string service;

		internal SSHChannel(Channel channel) {
			channelId = channel.F();
			service = channel.m();
		}

		public string ChannelId {
			get { return channelId; }
		}

		public string Service {
			get { return service; }
		}
	}
}
