using System;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The exception Sftp throws: the engine's error code and message.
	/// </summary>
	public class RaldaRixSftpException : Exception {
		private readonly int code;

		internal RaldaRixSftpException(EngineException e) : base(e.c(), e) {
			code = e.i();
		}

		public int Code {
			get { return code; }
		}
	}
}
