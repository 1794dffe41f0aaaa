/*
 * Builds projects by driving the Visual Studio IDE itself. If the active window is a document from
 * the single requested project, it builds straight away. Otherwise it selects the requested
 * projects in Solution Explorer, records each project's assembly path in targetPaths, builds, and
 * then restores the earlier selection. build first raises one IDE command and polls until the
 * build stops, falling back to a full solution build when that command is unavailable. Success
 * requires a finished build with zero failed projects, and the properties argument is not used.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using EnvDTE;
using TortaTec.EnvDte;
using Thread = System.Threading.Thread;

namespace TestDriven.Services.Build {
	/// <summary>
	/// Builds solutions using DevEnv.exe.
	/// </summary>
	public class VisualStudioSolutionBuilder : ISolutionBuilder {
		private EnvDTE.DTE dte;
		private Window window;
		private UIHierarchy hierarchy;
		
		public VisualStudioSolutionBuilder(EnvDTE.DTE dte) {
			this.dte = dte;
			this.window = this.dte.Windows.Item(EnvDTE.Constants.vsWindowKindSolutionExplorer);
			this.hierarchy = (UIHierarchy)window.Object;
		}
		
		#region ISolutionBuilder Members

		public bool BuildProjects(
			string[] projectItemNames,
			string solutionConfiguration,
			IDictionary properties,
			IDictionary targetPaths
		) {
			// On this path build runs without changing the selection, and targetPaths is left
			// unfilled.
			if (isEditingProject(projectItemNames))
				return build();

			return buildProjectsUsingSolutionExplorer(projectItemNames, targetPaths);
		}

		private bool isEditingProject(string[] projectItemNames) {
			vsWindowType type = dte.ActiveWindow.Type;
			switch (type) {
			case vsWindowType.vsWindowTypeDocument:
				// Only a single requested project can match the edited one; requests for several
				// projects always go the Solution Explorer route.
				if (projectItemNames.Length != 1)
					return false;
				string projectItemName = projectItemNames[0];
				UIHierarchyItem hierarchyItem;
				Project project = getProject(projectItemName, out hierarchyItem);
				Project editingProject = ProjectUtils.SelectedProject(dte);
				if (editingProject == null)
					return false;
				return project == editingProject;
			default:
				return false;
			}
		}
		
		private bool buildProjectsUsingSolutionExplorer(string[] projectItemNames, IDictionary targetPaths) {
			// Saved before selecting so that finally can put the user's selection back whether the
			// build succeeds or throws.
			Array savedSelectedItems = (Array)hierarchy.SelectedItems;
			try {
				string solutionName = (string)dte.Solution.Properties.Item("Name").Value;
				bool first = true;
				foreach (string projectItemName in projectItemNames) {
					UIHierarchyItem hierarchyItem;
					Project project = getProject(projectItemName, out hierarchyItem);
					string assemblyPath = ProjectUtils.GetAssemblyPath(project);
					targetPaths[project.Name] = assemblyPath;
					// The first project replaces the current selection and later ones are toggled
					// in, so all requested projects end up selected together.
					if (first) {
						hierarchyItem.Select(vsUISelectionType.vsUISelectionTypeSelect);
						first = false;
					} else {
						hierarchyItem.Select(vsUISelectionType.vsUISelectionTypeToggle);
					}
				}
				window.Activate();
				return build();
			} finally {
				select(savedSelectedItems);
			}
		}

		/// <summary>
		/// An empty saved selection changes nothing, so the requested projects stay selected.
		/// </summary>
		private void select(Array items) {
			bool first = true;
			foreach (UIHierarchyItem item in items) {
				if (first) {
					item.Select(vsUISelectionType.vsUISelectionTypeSelect);
					first = false;
				} else {
					item.Select(vsUISelectionType.vsUISelectionTypeToggle);
				}
			}
		}
	
		#endregion

		private Project getProject(string projectItemName, out UIHierarchyItem item) {
			item = getItem(this.hierarchy, projectItemName);
			return getProject(item);
		}
		
		/// <summary>
		/// If the full name is not found, the first segment is dropped and the lookup is retried,
		/// so 'Sln\Folder\Proj' becomes 'Folder\Proj'. If the retry also fails, that error
		/// propagates.
		/// </summary>
		private UIHierarchyItem getItem(UIHierarchy hierarchy, string projectItemName) {
			try {
				return this.hierarchy.GetItem(projectItemName);
			} catch (ArgumentException) {	
				int index = projectItemName.IndexOf('\\');
				projectItemName = projectItemName.Substring(index + 1);
				return this.hierarchy.GetItem(projectItemName);
			}
		}

		/// <summary>
		/// Throws when the item holds a ProjectItem with no SubProject, and also throws on the cast
		/// when the item holds neither a Project nor a ProjectItem.
		/// </summary>
		private static Project getProject(UIHierarchyItem item) {
			// CLR project?
			Project project = item.Object as Project;
			if (project != null)
				return project;
			
			// C++ project?
			ProjectItem projectItem = (ProjectItem)item.Object;
			project = projectItem.SubProject;
			if (project != null)
				return project;
			
			throw new Exception("Couldn't find 'SubProject' in project item '" + projectItem.Name + "'");
		}

		private bool build() {
			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;
			bool waitForBuild = true;
			if (!buildCommand(waitForBuild)) {
				Trace.WriteLine("Doing full solution build.");
				solutionBuild.Build(waitForBuild);
			}
			// LastBuildInfo counts failed projects, so only a finished build with 0 failures
			// counts as success; a build still running or never started counts as failure.
			switch (solutionBuild.BuildState) {
			case vsBuildState.vsBuildStateDone:
				return solutionBuild.LastBuildInfo == 0;
			case vsBuildState.vsBuildStateInProgress:
				return false;
			case vsBuildState.vsBuildStateNotStarted:
				return false;
			default:
				return false;
			}
		}
		
		private bool buildCommand(bool waitForBuild) {
			// The command is looked up by command group GUID and ID; when it is not available,
			// build falls back to a full solution build.
			Command command = dte.Commands.Item("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 892);
			if (!command.IsAvailable)
				return false;
			object customIn = null;
			object customOut = null;
			dte.Commands.Raise(command.Guid, command.ID, ref customIn, ref customOut);
			
			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;
			if (waitForBuild) {
				// The state is polled every 100 ms until it is no longer InProgress; there is no
				// timeout.
				while (solutionBuild.BuildState == vsBuildState.vsBuildStateInProgress) {
					Thread.Sleep(100);
				}
			}
			return true;
		}
	}
}
