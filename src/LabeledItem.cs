namespace SshClient {
	internal sealed class LabeledItem : SshException {
		/// <summary>
		/// Passes the code and message unchanged to the SshException base constructor.
		/// </summary>
		public LabeledItem(int code, string message) : base(code, message) {}
	}
}
