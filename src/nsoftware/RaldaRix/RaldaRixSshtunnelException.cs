using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Sshtunnel throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixSshtunnelException : Exception {
		private readonly int code;

		internal RaldaRixSshtunnelException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
