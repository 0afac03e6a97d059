using System;
using System.Globalization;

namespace JalviBex.Common {

	/// <summary>
	/// Module tracer: writes to the System.Diagnostics.Trace listeners, each line prefixed by its module.
	/// </summary>
	public class Tracer {

		private string mModule;

		private Tracer(string module) {
			mModule = module;
		}

		public static Tracer CreateFromModuleName(string moduleName, string resourceBody) {
			return new Tracer(resourceBody + ":" + moduleName);
		}

		public void Trace(string format, params object[] args) {
			System.Diagnostics.Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "[{0}] {1}", mModule, String.Format(CultureInfo.InvariantCulture, format, args)));
		}
	}

}
