using System;
using System.ComponentModel;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The licence provider of Sshreversetunnel. No licence exists for this build, so it grants none and
	/// LicenseManager.Validate refuses the component.
	/// </summary>
	public class SshreversetunnelExtraValues : LicenseProvider {
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			return null;
		}
	}
}
