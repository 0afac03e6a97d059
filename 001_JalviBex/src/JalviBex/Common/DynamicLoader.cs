using Microsoft.Win32;

namespace JalviBex.Common {

	/// <summary>
	/// Finds the installation paths of the products from the local machine registry.
	/// </summary>
	public class DynamicLoader {

		private static DynamicLoader sInstance = new DynamicLoader();

		public static DynamicLoader GetInstance() {
			return sInstance;
		}

		public string FindInstallationPath(string key) {
			return FindInstallationPath(key, "Path");
		}

		public string FindInstallationPath(string key, string valueName) {
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, false)) {
				return (k == null) ? null : k.GetValue(valueName) as string;
			}
		}
	}

}
