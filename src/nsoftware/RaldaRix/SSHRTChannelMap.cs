using System.Collections;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The open channels of a reverse tunnel (the forwarded channels), by channel id.
	/// </summary>
	public class SSHRTChannelMap : SSHChannelMap {
		internal SSHRTChannelMap(Hashtable channels) : base(channels) {
		}
	}
}
