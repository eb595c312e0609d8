using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Scp throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixScpException : Exception {
		private readonly int code;

		internal RaldaRixScpException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
