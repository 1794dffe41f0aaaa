/*
 * Describes one test runner (name, assembly, type, target frameworks, priority and optional
 * application) built from a registry key, from an XML element plus a base directory, or from plain
 * values. Each Create factory turns its source into a TargetFrameworkInfo array, which is null
 * when there is none, and passes everything to the public constructor. Instances sort by ascending
 * Priority through IComparable.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace TestDriven.Configuration {
	public class TestRunnerInfo : IComparable {
		public string Name;
		public string AssemblyPath;
		public string AssemblyFullPath;
		public string TypeName;
		/// <summary>
		/// Null, not empty, when the source names no target framework.
		/// </summary>
		public TargetFrameworkInfo[] TargetFrameworks;
		public int Priority;
		public string Application;

		public static TestRunnerInfo Create(
				RegistryKey testRunnerKey, string testRunnerName) {
			string name = testRunnerName;
			// The registry path is kept as stored, with no base directory applied.
			string assemblyPath = (string) testRunnerKey.GetValue("AssemblyPath");
			string assemblyFullPath = assemblyPath;
			string typeName = (string) testRunnerKey.GetValue("TypeName");

			// The key's default value holds the priority as text. An absent or empty value means
			// the key gives no runner, so null is returned.
			string priorityString = (string) testRunnerKey.GetValue(null);
			if (priorityString == null || priorityString.Length == 0) {
				return null;
			}
			int priority;
			try {
				priority = int.Parse(priorityString);
			} catch (FormatException) {
				Trace.WriteLine(
					"Expected an integer not '" + priorityString +
					"' at '" + testRunnerKey.Name + "'");
				return null;
			}

			string targetFrameworkAssemblyName
				= (string) testRunnerKey.GetValue("TargetFrameworkAssemblyName");
			ArrayList targetFrameworkList = new ArrayList();
			TargetFrameworkInfo[] targetFrameworks;
			// The registry names at most one framework, so the array has zero or one entry.
			if (targetFrameworkAssemblyName != null) {
				targetFrameworkList.Add(new TargetFrameworkInfo(
					targetFrameworkAssemblyName));
				targetFrameworks = (TargetFrameworkInfo[]) 
					targetFrameworkList.ToArray(typeof(TargetFrameworkInfo));
			} else {
				targetFrameworks = null;
			}

			string application = (string) testRunnerKey.GetValue("Application");
			
			return new TestRunnerInfo(name, assemblyFullPath, typeName, 
				targetFrameworks, priority, application);
		}

		public static TestRunnerInfo Create(
				string baseDir, XmlElement element, int priority) {
			// A missing Name, AssemblyPath or TypeName attribute makes the indexer return null,
			// and the .Value access throws.
			string name = element.Attributes["Name"].Value;
			string assemblyPath = element.Attributes["AssemblyPath"].Value;
			// Both the assembly and the Application attribute are resolved against baseDir. For
			// example, 'C:\Tools' and 'nunit.dll' give 'C:\Tools\nunit.dll'. An absolute value is
			// kept as it is by Path.Combine.
			string assemblyFullPath = Path.Combine(baseDir, assemblyPath);
			string typeName = element.Attributes["TypeName"].Value;

			string application = null;
			if (element.Attributes["Application"] != null) {
				application = Path.Combine(
					baseDir, element.Attributes["Application"].Value);
			}


			ArrayList targetFrameworkList = new ArrayList();
			// Each TargetFramework child element becomes one entry, in document order.
			foreach(XmlElement node in element.SelectNodes("TargetFramework")) {
				targetFrameworkList.Add(new TargetFrameworkInfo(node));
			}
			TargetFrameworkInfo[] targetFrameworks;
			if (targetFrameworkList.Count > 0) {
				targetFrameworks = (TargetFrameworkInfo[]) 
					targetFrameworkList.ToArray(typeof(TargetFrameworkInfo));
			} else {
				targetFrameworks = null;
			}

			return new TestRunnerInfo(name, assemblyFullPath, typeName, 
				targetFrameworks, priority, application);
		}

		public static TestRunnerInfo Create(
				string name,
				string assemblyFullPath,
				string typeName,
				string targetFrameworkAssemblyName,
				int priority,
				string application) {
			TargetFrameworkInfo[] targetFrameworks;
			if (targetFrameworkAssemblyName != null) {
				targetFrameworks = new TargetFrameworkInfo[] {
					new TargetFrameworkInfo(targetFrameworkAssemblyName)
				};
			} else {
				targetFrameworks = null;
			}
			return new TestRunnerInfo(name, assemblyFullPath, typeName, 
				targetFrameworks, priority, application);
		}

		public TestRunnerInfo(
				string name,
				string assemblyFullPath,
				string typeName,
				TargetFrameworkInfo[] targetFrameworks,
				int priority,
				string application) {
			Name = name;
			// AssemblyPath and AssemblyFullPath always receive the same value.
			AssemblyPath = assemblyFullPath;
			AssemblyFullPath = assemblyFullPath;
			TypeName = typeName;
			TargetFrameworks = targetFrameworks;
			Priority = priority;
			Application = application;
		}

		// Objects are sorted in ascending order of Priority property.
		int IComparable.CompareTo(object y) {
			// Comparing with any other type throws InvalidCastException. For example, priorities
			// 10 and 5 compare as 1, so the runner with 5 sorts first.
			TestRunnerInfo ty = (TestRunnerInfo)y;
			return Priority.CompareTo(ty.Priority);
		}
	}
}
