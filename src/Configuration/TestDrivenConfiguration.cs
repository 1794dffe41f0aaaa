/*
 * Builds the array of test runners either from the registry or from an XML document. The default
 * constructor reads the subkeys of a TestRunners key, first under CurrentUser and then
 * LocalMachine, keeps every entry that TestRunnerInfo.Create returns non-null for, and sorts the
 * result. The XML constructor reads /TestDriven/TestRunners/TestRunner elements in document order
 * and does not sort. In both cases TestRunners is an array, which is empty when nothing is found.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System;
using System.Collections;

namespace TestDriven.Configuration
{
	[XmlRoot("configuration")]
	public class TestDrivenConfiguration
	{
		private static void test()
		{
			TestDrivenConfiguration config = new TestDrivenConfiguration();
			foreach(TestRunnerInfo testRunner in config.TestRunners)
			{
				Trace.WriteLine(testRunner.Name, "Name");
				Trace.WriteLine(testRunner.AssemblyFullPath, "AssemblyFullPath");
				Trace.WriteLine(testRunner.TypeName, "TypeName");
				Trace.WriteLine(testRunner.Application, "Application");
				if (testRunner.TargetFrameworks == null) continue;
				foreach(TargetFrameworkInfo targetFramework in testRunner.TargetFrameworks)
					Trace.WriteLine(targetFramework.AssemblyName, "TargetFrameworkAssemblyName");
			}
		}

		public TestRunnerInfo[] TestRunners;

		public TestDrivenConfiguration()
		{
			ArrayList testRunnerList = new ArrayList();
			
			string keyString = @"SOFTWARE\TortaTec\TestDriven.NET\TestRunners";
			// OpenSubKey returns null when the key is absent, and that hive is then skipped.
			using(RegistryKey testRunnersKey = Registry.CurrentUser.OpenSubKey(keyString))
			{
				if (testRunnersKey != null)
					addTestRunners(testRunnersKey, testRunnerList);
			}

			using(RegistryKey testRunnersKey = Registry.LocalMachine.OpenSubKey(keyString))
			{
				if (testRunnersKey != null)
					addTestRunners(testRunnersKey, testRunnerList);
			}
			
			// Entries from both hives go into one list, ordered by TestRunnerInfo's own comparison
			// rather than by hive. Entries with the same subkey name in both hives are both kept.
			testRunnerList.Sort();
			this.TestRunners = (TestRunnerInfo[]) testRunnerList.ToArray(typeof(TestRunnerInfo));
		}

		private static void addTestRunners(RegistryKey testRunnersKey, ArrayList testRunnerList)
		{
			// Each subkey describes one runner, and its name is passed along with the key. Entries
			// that Create rejects with null are dropped.
			string[] keyNames = testRunnersKey.GetSubKeyNames();
			foreach(string keyName in keyNames)
			{
				using(RegistryKey key = testRunnersKey.OpenSubKey(keyName))
				{
					TestRunnerInfo testRunnerInfo = TestRunnerInfo.Create(key, keyName);
					if (testRunnerInfo != null)
						testRunnerList.Add(testRunnerInfo);
				}
			}
		}

		public TestDrivenConfiguration(XmlDocument doc, string baseDirectory)
		{
			XmlNodeList list = doc.SelectNodes("/TestDriven/TestRunners/TestRunner");

			ArrayList testRunnerList = new ArrayList();
			// The index counts only accepted runners. If the second element is rejected, the third
			// element gets index 1.
			int testRunnerIndex = 0;
			foreach(XmlElement elem in list)
			{
				TestRunnerInfo testRunner = TestRunnerInfo.Create(baseDirectory, elem, testRunnerIndex);
				if (testRunner != null)
				{
					testRunnerList.Add(testRunner);
					testRunnerIndex++;
				}
			}

			this.TestRunners = (TestRunnerInfo[]) testRunnerList.ToArray(typeof(TestRunnerInfo));
		}
	}
}
