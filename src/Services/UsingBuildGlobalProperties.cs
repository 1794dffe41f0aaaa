/*
 * Temporarily appends extra global properties to the Properties parameter of every MSBuild task in
 * the solution project loaded in MSBuild's global engine. Dispose strips them off again, so the
 * type is meant to wrap a build in a using block. The constructor throws if the engine has not
 * already loaded the solution file.
 */
using System;
using System.Collections;
using Microsoft.Build.BuildEngine;
using System.Text;

using System.Diagnostics;
using System.Reflection;

using EnvDTE;

namespace TestDriven.Services
{
	internal class UsingBuildGlobalProperties : IDisposable
	{
		Engine engine;
		Microsoft.Build.BuildEngine.Project solutionProject;

		private string propertiesString;

		public UsingBuildGlobalProperties(Solution solution, IDictionary buildGlobalProperties)
		{
			engine = Engine.GlobalEngine;
			solutionProject = engine.GetLoadedProject(solution.FileName);

			if (solutionProject == null)
				throw new ApplicationException("Solution not loaded into engine");

			Trace.WriteLine("okay");

			propertiesString = toString(buildGlobalProperties);
			
			foreach (Target target in solutionProject.Targets)
			{
				foreach (BuildTask buildTask in target)
				{
					if (buildTask.Name == "MSBuild")
					{
						string properties = buildTask.GetParameterValue("Properties");
						properties += propertiesString;
						Trace.WriteLine("Properties", properties);
						buildTask.SetParameterValue("Properties", properties);
					}
				}
			}

		}

		public void Dispose()
		{
			foreach (Target target in solutionProject.Targets)
			{
				foreach (BuildTask buildTask in target)
				{
					if (buildTask.Name == "MSBuild")
					{
						string properties = buildTask.GetParameterValue("Properties");
						// Removes exactly as many trailing characters as were appended, so the
						// suffix must still be at the end. For example, "Configuration=Debug; A=1"
						// loses "; A=1", which is five characters.
						properties = properties.Substring(0, properties.Length - propertiesString.Length);
						Trace.WriteLine("Properties", properties);
						buildTask.SetParameterValue("Properties", properties);
					}
				}
			}
		}

		private static void markProjectAsDirtyForReprocessXml(Microsoft.Build.BuildEngine.Project project)
		{
			MethodInfo markProjectAsDirtyForReprocessXml = typeof(Microsoft.Build.BuildEngine.Project).GetMethod("MarkProjectAsDirtyForReprocessXml", BindingFlags.NonPublic | BindingFlags.Instance);
			markProjectAsDirtyForReprocessXml.Invoke(project, null);
		}

		/// <summary>
		/// Each entry becomes "; key=value" in the dictionary's enumeration order, for example A=1
		/// and B=2 become "; A=1; B=2". An empty dictionary yields an empty string and leaves tasks
		/// unchanged.
		/// </summary>
		private static string toString(IDictionary properties)
		{
			StringBuilder builder = new StringBuilder();

			foreach (DictionaryEntry entry in properties)
			{
				builder.Append("; " + entry.Key + "=" + entry.Value);
			}

			return builder.ToString();
		}
	}
}
