using System;
using Microsoft.Win32;

namespace JalviBex.Management
{
	internal static class RegistrySupport
	{
		// Reads a string value of a HKEY_LOCAL_MACHINE key, defaultValue when the key or the value is missing
		public static string RegGetStringValue(string keyName, string valueName, string defaultValue)
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, false))
				{
					if (key != null)
					{
						object value = key.GetValue(valueName);
						if (value != null)
						{
							return value.ToString();
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return defaultValue;
		}
	}
}
