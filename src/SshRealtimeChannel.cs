/*
 * Channel subclass that keeps per-channel request data in plain fields with getter and setter
 * pairs: request type, window, command, exit code, signal and retry count. The strings start empty
 * and the numbers start at zero, and no setter checks its value.
 */
namespace SshClient
{
	internal sealed class SshRealtimeChannel : Channel {
		private string requestType_ = "";
		private int window_ = 0;
		private string command_ = "";
		private int exitCode_ = 0;
		private string signal_ = "";
		private int retries_ = 0;

		internal SshRealtimeChannel(SshSession2 session, string type, string name) : base(session, type, name) {
		}

        public override object Clone()
        {
			// Cloning always throws SshException 702, so no copy of the channel is made.
			throw new SshException(702, "Clone is not supported by SSHRTChannel.");
        }

		public string GetRequestType() {
			return requestType_;
		}

		public void SetRequestType(string value) {
			requestType_ = value;
		}

		public int GetWindow() {
			return window_;
		}

		public void SetWindow(int value) {
			window_ = value;
		}

		public string GetCommand() {
			return command_;
		}

		public void SetCommand(string value) {
			command_ = value;
		}

		public int GetExitCode() {
			return exitCode_;
		}

		public void SetExitCode(int value) {
			exitCode_ = value;
		}

		public string GetSignal() {
			return signal_;
		}

		public void SetSignal(string value) {
			signal_ = value;
		}

		public int GetRetries() {
			return retries_;
		}

		public void SetRetries(int value) {
			retries_ = value;
		}
	}

}
