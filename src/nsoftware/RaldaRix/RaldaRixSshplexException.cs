using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Sshplex throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixSshplexException : Exception {
		private readonly int code;

		internal RaldaRixSshplexException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
