using System;
using System.ComponentModel;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The licence provider of Sshtunnel. No licence exists for this build, so it grants none and
	/// LicenseManager.Validate refuses the component.
	/// </summary>
	public class SshtunnelExtraValues : LicenseProvider {
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			return null;
		}
	}
}
