using System;
using System.Collections;
using System.ComponentModel;
using EnvDTE;
using Microsoft.Build.Framework;
using TestDriven.Services.TestRunner;
using TortaTec.EnvDte;

namespace TestDriven.Services.Build {
	/// <summary>
	/// Service for building (MS)VisualStudio .NET solutions.
	/// </summary>
	public class SolutionBuilderService : Component {
		private EnvDTE.DTE dte;
		
		public override System.ComponentModel.ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				if (value != null)
					dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
			}
		}

		/// <summary>
		/// Builds the projects referenced by the given test targets.
		/// </summary>
		/// <param name="testTargets">Array of test targets.</param>
		/// <param name="buildGlobalProperties">Build properties to be merged in to build request or <c>null</c>.</param>
		/// <param name="targetPaths">Target paths generated.</param>
		public bool BuildTestTargets(
			TestTarget[] testTargets,
			IDictionary buildGlobalProperties,
			IDictionary targetPaths
		) {
			if (testTargets == null)
				return true;

			string[] projectItemNames = toProjectItemNames(testTargets);
			string solutionConfiguration = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
			return buildProjects(projectItemNames, solutionConfiguration, buildGlobalProperties, targetPaths);
		}
		
		private static string[] toProjectItemNames(TestTarget[] testTargets) {
			// We want unique, sorted, project item names
			IDictionary dict = new Hashtable();
			foreach (TestTarget testTarget in testTargets) {
				// Skip non-project urls.
				if (testTarget.FindUrl() != null)
					continue;
				Project project = testTarget.GetParentProject();
				string projectItemName = ProjectUtils.ToProjectItemName(project);
				dict[projectItemName] = project;
			}
			ArrayList list = new ArrayList(dict.Keys);
			list.Sort();
			return (string[])list.ToArray(typeof(string));
		}

		/// <summary>
		/// Builds the given projects.
		/// </summary>
		/// <param name="projectItemNames">Project to build.</param>
		/// <param name="solutionConfiguration">Solution configuration.</param>
		/// <param name="properties">Build properties merged into the build request.</param>
		/// <param name="targetPaths">Target paths generated.</param>
		private bool buildProjects(
			string[] projectItemNames,
			string solutionConfiguration,
			IDictionary properties,
			IDictionary targetPaths
		) {
			ISolutionBuilder projectBuilder;
			if (properties != null) {
				projectBuilder = createMSBuildSolutionBuilder();
			} else {
				projectBuilder = new VisualStudioSolutionBuilder(dte);
			}
			return projectBuilder.BuildProjects(projectItemNames, solutionConfiguration, properties, targetPaths);
		}
		
		private ISolutionBuilder createMSBuildSolutionBuilder() {
			Properties properties = dte.get_Properties("Environment", "ProjectsAndSolution");
			LoggerVerbosity verbosity = (LoggerVerbosity)properties.Item("MSBuildOutputVerbosity").Value;
			IHostFeedback hostFeedback = new HostFeedback(OutputWindowPane, TaskItems);
			string solutionFile = dte.Solution.FileName;
			return new MSBuildSolutionBuilder(hostFeedback, verbosity, solutionFile);
		}
		
		private OutputWindowPane OutputWindowPane {
			get {
				Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindOutput);
				OutputWindow outputWindow = (OutputWindow)window.Object;
				string name = "Build";
				try {
					return outputWindow.OutputWindowPanes.Item(name);
				} catch {
					return outputWindow.OutputWindowPanes.Add(name);
				}
			}
		}
		
		private TaskItems TaskItems {
			get {
				Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindTaskList);
				TaskList taskList = (TaskList)window.Object;
				return taskList.TaskItems;
			}
		}
	}
}
