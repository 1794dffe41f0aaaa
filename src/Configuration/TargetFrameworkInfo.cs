/*
 * Parses an assembly display string such as "Name, Version=1.0-2.0" into an AssemblyName plus an
 * optional upper version bound. Both constructors call parseAssemblyName, and the XML one first
 * reads the element's AssemblyName attribute. A dash in the Version property separates the
 * minimum, stored on AssemblyName.Version, from the maximum, exposed as MaxVersion.
 */
using System;
using System.Reflection;
using System.Xml;

namespace TestDriven.Configuration
{
	public class TargetFrameworkInfo
	{
		private AssemblyName assemblyName;
		private Version maxVersion;

		public TargetFrameworkInfo(string assemblyName)
		{
			parseAssemblyName(assemblyName);
		}

		public TargetFrameworkInfo(XmlElement targetFramework)
		{
			parseAssemblyName(targetFramework.Attributes["AssemblyName"].Value);
		}

		public AssemblyName AssemblyName
		{
			get { return assemblyName; }
		}

		public Version MaxVersion
		{
			get { return maxVersion; }
		}

		private void parseAssemblyName(string name)
		{
			assemblyName  = new AssemblyName();
			// Without a comma the whole string becomes the name, and both Version and MaxVersion
			// stay null.
			int pos = name.IndexOf(',');
			if (pos != -1)
			{
				assemblyName.Name = name.Substring(0, pos);
				
				string version = findProperty(name, "Version");
				if (version != null)
				{
					// For example, "Version=1.0-2.0" gives "1.0" as the minimum and "2.0" as
					// MaxVersion, while "Version=1.0" leaves MaxVersion null. Split returns at
					// least one element, so the minimum branch runs whenever a Version value is
					// found.
					string[] versions = version.Split('-');
					if (versions.Length > 0)
					{
						string minVersion = versions[0];
						assemblyName.Version = new Version(minVersion);
					}
					if (versions.Length > 1)
					{
						string max = versions[1];
						this.maxVersion = new Version(max);
					}
				}
			}
			else
				assemblyName.Name = name;
		}

		/// <summary>
		/// Returns the text after the first "key=" in the string, up to the next comma or the end.
		/// For "A, Version=1.0, Culture=neutral" and key "Version", this yields "1.0". It returns
		/// null when "key=" is absent.
		/// </summary>
		private static string findProperty(string name, string key)
		{
			string keyEquals = key + "=";
			int valuePos = name.IndexOf(keyEquals);
			if (valuePos == -1)
				return null;

			int valueStart = valuePos + keyEquals.Length;
			int valueEnd = name.IndexOf(',', valueStart);
			if (valueEnd == -1)
				valueEnd = name.Length;
			
			string value = name.Substring(valueStart, valueEnd - valueStart);
			return value;
		}
	}
}
