/*
 * Reads a string value from a registry key under the current user and falls back to the local
 * machine only when the user key doesn't exist; null when neither key exists.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace TestDriven.Services.Registry
{
	class RegistryUtilities
	{
		internal static object FindHKMU(string key, string name)
		{
			using(RegistryKey currentUserKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
			{
				if(currentUserKey != null)
					return (string)currentUserKey.GetValue(name);
			}

			using(RegistryKey localMachineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
			{
				if(localMachineKey != null)
					return (string)localMachineKey.GetValue(name);
			}
			return null;
		}
	}
}
