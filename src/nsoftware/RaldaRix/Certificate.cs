using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// A key or certificate: the user's key for SSHCert, or a server host key.
	/// </summary>
	public class Certificate {
		private readonly CertificateData handle;

		/// <summary>
		/// Loads a key or certificate from a store: storeType 2 PFX file, 6 PEM or OpenSSH key
		/// file, 3/7 the same as a blob, 99 detected from the content.
		/// </summary>
		public Certificate(int storeType, string store, string storePassword, string subject)
			: this(new CertificateData(storeType, store, storePassword, subject)) {}

		internal Certificate(CertificateData handle) {
			this.handle = handle;
		}

		internal CertificateData Unwrap() {
			return handle;
		}
	}
}
