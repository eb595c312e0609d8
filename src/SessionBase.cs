using System.Threading.Tasks;

namespace SshClient {
	/// <summary>
	/// The server that owns each SshConnection: its settings and the events a connection raises
	/// (named by the SshConnection members that call them). No server component exists in this
	/// library, so nothing listens here: the events go nowhere and every decision keeps the value
	/// the connection put in its array.
	/// </summary>
	internal class SessionBase {

		/// <summary>The component that created the server</summary>
		protected internal object owner;

		/// <summary>The component's sync object</summary>
		protected internal object syncObject;

		/// <summary>MaskSensitive</summary>
		private bool maskSensitive = false;

		/// <summary>Whether user names and passwords are read as UTF-8</summary>
		private bool useUtf8 = false;

		/// <summary>The keyboard-interactive instructions</summary>
		private string instructions = "";

		/// <summary>The keyboard-interactive prompts of every connection</summary>
		private ByteQueue prompts = new ByteQueue();

		public SessionBase(object createParam, object controlParam) {
			owner = createParam;
			syncObject = controlParam;
		}

		public bool Rz() {
			return maskSensitive;
		}

		public bool J() {
			return useUtf8;
		}

		public string WQ() {
			return instructions;
		}

		public ByteQueue WC() {
			return prompts;
		}

		/// <summary>Connected</summary>
		public virtual async Task d(string connectionId, int code, string description) {
		}

		/// <summary>Disconnected</summary>
		public virtual async Task b(string connectionId, int code, string description) {
		}

		/// <summary>SSHUserAuthRequest</summary>
		public virtual void R(string connectionId, string user, string service, string method, string value, bool[] success, bool[] partial, string[] methods, string algorithm) {
		}

		/// <summary>SSHServiceRequest</summary>
		public virtual void X(string connectionId, string service, bool[] accept) {
		}

		/// <summary>SSHChannelOpened</summary>
		public virtual void d(string connectionId, Channel channel) {
		}

		/// <summary>SSHChannelClosed</summary>
		public virtual async Task Y(string connectionId, Channel channel) {
		}

		/// <summary>SSHChannelData</summary>
		public virtual void D(string connectionId, string channelId, byte[] data) {
		}

		/// <summary>SSHChannelRequest</summary>
		public virtual void D(string connectionId, string channelId, string requestType, byte[] packet, bool[] success) {
		}

		/// <summary>SSHChannelRequested</summary>
		public virtual void D(string connectionId, string channelId, string requestType, byte[] packet) {
		}

		/// <summary>SSHStatus</summary>
		public virtual void h(string connectionId, string message) {
		}

		/// <summary>Log</summary>
		public virtual void X(string connectionId, int level, string message, string logType) {
		}

		/// <summary>SSHChannelEOF</summary>
		public virtual async Task u(string connectionId, string channelId) {
		}

		/// <summary>SSHChannelOpenRequest</summary>
		public virtual void l(string connectionId, string channelId, string service, byte[] parameters, bool[] accept) {
		}

		/// <summary>SSHChannelReadyToSend</summary>
		public virtual void o(string connectionId, string channelId) {
		}

		/// <summary>SSHTCPForwardRequest: port[0] may be rewritten with the port bound</summary>
		public virtual void g(string connectionId, int count, string address, int[] port, bool[] accept) {
		}

		/// <summary>SSHCancelForwardRequest</summary>
		public virtual void r(string connectionId, string address, int port) {
		}
	}
}
