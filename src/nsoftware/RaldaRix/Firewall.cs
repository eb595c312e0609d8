using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The firewall (proxy) a component connects through.
	/// </summary>
	public class Firewall {
		private readonly FirewallHandle handle;

		public Firewall() : this(new FirewallHandle()) {}

		internal Firewall(FirewallHandle handle) {
			this.handle = handle;
		}

		internal FirewallHandle Unwrap() {
			return handle;
		}

		public bool AutoDetect {
			get { return handle.x(); }
			set { handle.J(value); }
		}

		/// <summary>0 none, 1 tunnel (HTTP CONNECT), 2 SOCKS4, 3 SOCKS5, 4 tunnel with NTLM.</summary>
		public int FirewallType {
			get { return handle.E(); }
			set { handle.S(value); }
		}

		public string Host {
			get { return handle.d(); }
			set { handle.g(value); }
		}

		public int Port {
			get { return handle.V(); }
			set { handle.U(value); }
		}

		public string User {
			get { return handle.U(); }
			set { handle.i(value); }
		}

		public string Password {
			get { return handle.k(); }
			set { handle.c(value); }
		}
	}
}
