using System.Collections;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The open channels of a component, by channel id.
	/// </summary>
	public class SSHChannelMap : IEnumerable {
		private readonly Hashtable channels;

		internal SSHChannelMap(Hashtable channels) {
			this.channels = channels;
		}

		public int Count {
			get { return channels.Count; }
		}

		public SSHChannel this[string channelId] {
			get {
				Channel channel = (Channel)channels[channelId];
				return channel == null ? null : new SSHChannel(channel);
			}
		}

		public IDictionaryEnumerator GetEnumerator() {
			return new TransformingDictionaryEnumerator2(channels.GetEnumerator(), value => new SSHChannel((Channel)value));
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
