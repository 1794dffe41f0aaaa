/*
 * Lazily loads and caches the test runner configuration. When a runner config path was given, the
 * configuration comes from that XML file, resolved against the base directory; otherwise it comes
 * from the registry. GetFullPath resolves relative paths against the folder that holds the config
 * file.
 */
using System;
using System.IO;
using System.Xml;

namespace TestDriven.Configuration
{
	public class TestDrivenConfigurationService
	{
		private string _baseDirectory;
		private string _testRunnerConfigPath;
		private TestDrivenConfiguration _config;

		public TestDrivenConfigurationService(string baseDirectory, string testRunnerConfigPath)
		{
			_baseDirectory = baseDirectory;
			_testRunnerConfigPath = testRunnerConfigPath;
		}

		public TestDrivenConfiguration GetConfig()
		{
			// The first result is cached, so later changes to the file or the registry are not
			// seen by this instance.
			if (_config == null)
			{
				if (this.ConfigFile != null)
				{
					// A configured but missing file throws instead of falling back to the
					// registry.
					if (!File.Exists(this.ConfigFile))
						throw new ApplicationException("Couldn't find file at '" + this.ConfigFile + "'");
					
					XmlDocument doc = new XmlDocument();
					doc.Load(this.ConfigFile);
					_config = new TestDrivenConfiguration(doc, _baseDirectory);
				}
				else
					_config = new TestDrivenConfiguration();
			}
			return _config;
		}

		public string ConfigFile
		{
			get
			{
				if (_testRunnerConfigPath == null)
					return null;
				else
					return Path.Combine(_baseDirectory, _testRunnerConfigPath);
			}
		}

		public string GetFullPath(string path)
		{
			// Null, empty and rooted paths are returned unchanged. With ConfigFile
			// "C:\base\cfg\r.xml", the path "tools\x.exe" becomes "C:\base\cfg\tools\x.exe".
			// Relative paths need a ConfigFile, because without one Path.Combine receives null and
			// throws.
			if (path != null && path != "" && !Path.IsPathRooted(path))
			{
				string configFolder = Path.GetDirectoryName(this.ConfigFile);
				path = Path.Combine(configFolder, path);
			}
			return path;
		}
	}
}
