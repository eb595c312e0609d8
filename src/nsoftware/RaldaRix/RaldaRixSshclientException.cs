using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Sshclient throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixSshclientException : Exception {
		private readonly int code;

		internal RaldaRixSshclientException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
