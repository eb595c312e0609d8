using System.ComponentModel;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// A licence context in runtime usage mode with no saved keys (the framework's own runtime
	/// context is internal).
	/// </summary>
	internal class RuntimeLicenseContext : LicenseContext {
	}
}
