using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Sshreversetunnel throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixSshreversetunnelException : Exception {
		private readonly int code;

		internal RaldaRixSshreversetunnelException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
