using System;
using System.ComponentModel;

namespace SshClient {
	/// <summary>
	/// The components' licence checks. No licence or runtime key exists for this build, so every
	/// check refuses and no runtime key is handed out.
	/// </summary>
	internal static class LicenseChecker {
		/// <summary>
		/// Checks the licence of product for type, with the runtime key rtk (may be null).
		/// </summary>
		public static void Check(int product, Type type, string rtk) {
			throw new LicenseException(type, null, "No valid licence for " + type.Name + " was found (product " + product + ").");
		}

		/// <summary>
		/// The runtime key derived from the installed licence; null when there is none.
		/// </summary>
		public static string GetRuntimeKey(int product, Type type, ref int count) {
			count = 0;
			return null;
		}

		public static string GetLicenseInfo(int product, Type type, string rtk, string extra) {
			return "No licence is installed for " + type.Name + ".";
		}

		/// <summary>
		/// FIPS mode is part of the licensed product: refused like the licence check.
		/// </summary>
		public static void EnableFips(string rtk) {
			throw new LicenseException(null, null, "No valid licence allows UseFIPSCompliantAPI.");
		}

		public static void a(int product, Type type, string rtk) { Check(product, type, rtk); }
		public static string g(int product, Type type, ref int count) { return GetRuntimeKey(product, type, ref count); }
		public static string GetRuntimeLicense(int product, Type type, ref int count) { return GetRuntimeKey(product, type, ref count); }
		public static string L(int product, Type type, string rtk, string extra) { return GetLicenseInfo(product, type, rtk, extra); }
		public static void J(string rtk) { EnableFips(rtk); }
		public static void CheckFips(string rtk) { EnableFips(rtk); }
	}
}
