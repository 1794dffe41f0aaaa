/*
 * Exposes the product version and install folder settings, read from the registry on every access
 * through the current-user-then-local-machine lookup.
 */
using Microsoft.Win32;

namespace TestDriven.Services.Registry
{
	internal class TestDrivenRegistry
	{
		private const string registryKey = @"Software\TortaTec\TestDriven.NET";

		public static string ProductVersion
		{
			get { return findProductVersion(); }
		}

		public static string InstallDir
		{
			get { return findInstallDir(); }
		}

		private static string findProductVersion()
		{
			return (string)RegistryUtilities.FindHKMU(registryKey, "ProductVersion");
		}

		private static string findInstallDir()
		{
			return (string)RegistryUtilities.FindHKMU(registryKey, "InstallDir");
		}
	}
}
