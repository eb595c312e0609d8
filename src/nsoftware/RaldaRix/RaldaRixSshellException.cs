using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Sshell throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixSshellException : Exception {
		private readonly int code;

		internal RaldaRixSshellException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
