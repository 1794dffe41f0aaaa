using System;
using System.Reflection;
using EnvDTE;
using VSLangProj;
using System.Diagnostics;
using System.IO;

namespace TortaTec.EnvDte {
	internal class ProjectUtils {
		private ProjectUtils() {
		}
		
		/// <summary>
		/// Gets the assembly path for the given project.
		/// </summary>
		/// <param name="project">Project.</param>
		/// <returns>Assembly path.</returns>
		public static string GetAssemblyPath(Project project) {
			try {
				ConfigurationManager configurationManager = project.ConfigurationManager;
				if (configurationManager == null)
					return null;
				
				Configuration configuration = configurationManager.ActiveConfiguration;
				if (configuration == null)
					return null;

				string outputDirectory;
				Properties properties = configuration.Properties;
				if (properties != null) {
					outputDirectory = PropertyUtils.GetPropertyString(properties, "OutputPath");
					if (outputDirectory == null) {
						outputDirectory = PropertyUtils.GetPropertyString(properties, "OutputDirectory");
						if (outputDirectory == null)
							return null;
						outputDirectory = ExpandMacros(project, outputDirectory);
					}
				} else {
					outputDirectory = Path.Combine("bin", configuration.ConfigurationName);
				}
				
				string outputFileName = GetOutputFileName(project);
				if (outputFileName == null)
					return null;

				string projectDirectory = GetProjectDirectory(project);
				string assemblyPath = Path.Combine(projectDirectory, outputDirectory);
				assemblyPath = Path.Combine(assemblyPath, outputFileName);
				return assemblyPath;
			} catch (System.Runtime.InteropServices.COMException) {
				return null;
			}
		}
		
		/// <summary>
		/// Converts a project to an item name.
		/// 
		/// Example:
		/// 
		///    TestDriven.EnvDte
		/// 
		/// becomes
		/// 
		/// TestDriven.NET\TestDriven.EnvDte
		/// 
		/// or
		/// 
		/// CS\TestDriven.NET\TestDriven.EnvDte
		/// 
		/// depending on whether it's a top level project
		/// or a sub project.
		/// </summary>
		/// <param name="project"></param>
		/// <returns></returns>
		public static string ToProjectItemName(Project project) {
			string fullName = "";
			while (true) {
				if (fullName.Length != 0)
					fullName = "\\" + fullName;
				string projectName = project.Name;
				projectName = toShortProjectName(projectName);
				fullName = projectName + fullName;
				if (project.ParentProjectItem == null) {
					break;
				}
				project = project.ParentProjectItem.ContainingProject;
			}
			string solutionName = (string)project.DTE.Solution.Properties.Item("Name").Value;
			fullName = solutionName + "\\" + fullName;
			return fullName;
		}
		
		private static string toShortProjectName(string projectName) {
			string root = Path.GetPathRoot(projectName);
			if (root == null || root.Length == 0)
				return projectName;
			string directory = Path.GetDirectoryName(projectName);
			string name = Path.GetFileName(directory);
			return String.Format("{0}...\\{1}\\", root, name);
		}

		/// <summary>
		/// Returns <c>true</c> if the given project is a 32 bit project.
		/// </summary>
		public static bool Is32Bit(Project project) {
			try {
				switch (project.ConfigurationManager.ActiveConfiguration.PlatformName) {
				case "x86":
				case ".NET":
					return true;
				default:
					return false;
				}
			} catch (Exception e) {
				Trace.WriteLine(e);
				return false;
			}
		}

		/// <summary>
		/// Expands standard project macros.
		/// </summary>
		/// <param name="project">EnvDTE.Project.</param>
		/// <param name="str">String containing project macros.</param>
		/// <returns></returns>
		internal static string ExpandMacros(Project project, string str) {
			string solutionPath = (string)project.DTE.Solution.Properties.Item("Path").Value;
			string solutionDirectory = System.IO.Path.GetDirectoryName(solutionPath) + "\\";
			str = str.Replace("$(SolutionDir)", solutionDirectory);

			string configurationName = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			str = str.Replace("$(ConfigurationName)", configurationName);
			
			int macroStart = str.IndexOf("$(");
			if (macroStart != -1) {
				int macroEnd = str.IndexOf(")", macroStart + 1);
				string macro = str.Substring(macroStart, macroEnd - macroStart);
				throw new ApplicationException("Can't expand unknown macro '" + macro + "' in '" + str + "'");
			}
			return str;
		}

		/// <summary>
		/// Gets the project directory for the given project.
		/// </summary>
		/// <param name="project">EnvDTE.Project.</param>
		/// <returns></returns>
		public static string GetProjectDirectory(Project project) {
			return System.IO.Path.GetDirectoryName(project.FullName);
		}

		/// <summary>
		/// Gets the output file name for the given project.
		/// </summary>
		/// <param name="project">Project.</param>
		/// <returns></returns>
		public static string GetOutputFileName(Project project) {
			ConfigurationManager configurationManager = project.ConfigurationManager;
			if (configurationManager == null)
				return null;
			
			Configuration configuration = configurationManager.ActiveConfiguration;
			if (configuration == null)
				return null;

			OutputGroup outputGroup = GetOutputGroup(configuration.OutputGroups, "Built");
			if (outputGroup != null) {
				object[] fileNamesArray = (object[])outputGroup.FileNames;
				if (fileNamesArray.Length > 0) {
					foreach (string s in fileNamesArray) {
						string output = System.IO.Path.GetFileName(s);
						if (output.ToLower().EndsWith(".dll") || output.ToLower().EndsWith(".exe"))
							return output;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the output group with the specified canonical name.
		/// </summary>
		public static OutputGroup GetOutputGroup(OutputGroups groups, string canonicalName) {
			foreach (OutputGroup group in groups) {
				if (group.CanonicalName == canonicalName)
					return group;
			}
			return null;
		}

		/// <summary>
		/// Returns the currently selected project.
		/// </summary>
		/// <param name="dte">Automation object.</param>
		/// <returns></returns>
		public static Project SelectedProject(DTE dte) {
			Project project = null;
			foreach (SelectedItem selectedItem in dte.SelectedItems) {
				try {
					project = selectedItem.Project;
					if (project != null) {
						break;
					}
				} catch (Exception) {
				}
	
				try {
					ProjectItem projectItem = selectedItem.ProjectItem;
					if (projectItem != null) {
						project = projectItem.ContainingProject;
						if (project != null) {
							break;
						}
					}
				} catch (Exception) {
				}
			}
			return project;
		}

		/// <summary>
		/// Converts an array of <see cref="EnvDTE.Project"/> instances to
		/// an array of assembly paths.
		/// </summary>
		/// <param name="projects">Array of <see cref="EnvDTE.Project"/> instances.</param>
		/// <returns>Array of assembly paths.</returns>
		public static string[] GetPathsForProjects(Project[] projects) {
			System.Collections.ArrayList paths = new System.Collections.ArrayList();
			foreach (Project project in projects) {
				try {
					string path = GetAssemblyPath(project);
					if (File.Exists(path) && IsAssembly(path))
						paths.Add(path);
				} catch (Exception e) {
					System.Diagnostics.Debug.WriteLine(e);
				}
			}
			return (string[])paths.ToArray(typeof(string));
		}
		
		/// <summary>
		/// Determines whether the given file path points to an assembly.
		/// </summary>
		/// <param name="path">File path.</param>
		/// <returns><c>true</c> if the given file path points to an assembly.</returns>
		public static bool IsAssembly(string path) {
			try {
				AssemblyName assemblyName = System.Reflection.AssemblyName.GetAssemblyName(path);
				if (assemblyName == null)
					return false;
				return true;
			} catch (Exception) {
				return false;
			}
		}

		#region ProjectVisitor

		/// <summary>
		/// Finds all projects in the given solution.
		/// </summary>
		/// <param name="solution">Solution.</param>
		/// <returns>Projects in the given solution.</returns>
		public static Project[] FindProjectsInSolution(Solution solution) {
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();
			visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSolution(solution);
			return collector.Projects;
		}

		/// <summary>
		/// Finds selected projects in the given SelectedItems.
		/// </summary>
		/// <param name="selectedItems">SelectedItems.</param>
		/// <returns>Projects in the given selectedItems.</returns>
		public static Project[] FindSelectedProjects(SelectedItems selectedItems) {
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();
			visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSelectedItems(selectedItems);
			return collector.Projects;
		}
		
		private class ProjectCollector {
			private System.Collections.ArrayList projectList = new System.Collections.ArrayList();

			public void ProjectVisited(Project project) {
				projectList.Add(project);
			}
			
			public Project[] Projects {
				get {
					return (Project[])projectList.ToArray(typeof(Project));
				}
			}
		}
		
		private delegate void ProjectVisitedEventHandler(Project project);
		
		private class ProjectVisitor {
			private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
			public event ProjectVisitedEventHandler ProjectVisited;

			public void VisitSolution(Solution solution) {
				foreach (Project project in solution) {
					VisitProject(project);
				}
			}

			public void VisitSelectedItems(SelectedItems selectedItems) {
				foreach (SelectedItem selectedItem in selectedItems) {
					VisitSelectedItem(selectedItem);
				}
			}
			
			public void VisitSelectedItem(SelectedItem selectedItem) {
				Project project = selectedItem.Project;
				if (project != null)
					VisitProject(project);
			}

			public void VisitProject(Project project) {
				if (project.Kind == PROJECT_KIND_SOLUTION_FOLDER) {
					VisitProjectItems(project.ProjectItems);
				} else {
					OnProjectVisited(project);
				}
			}
			
			public void VisitProjectItems(ProjectItems projectItems) {
				foreach (ProjectItem projectItem in projectItems) {
					VisitProjectItem(projectItem);
				}
			}
			
			public void VisitProjectItem(ProjectItem projectItem) {
				Project project = projectItem.Object as Project;
				if (project != null)
					VisitProject(project);
			}
	
			protected void OnProjectVisited(Project project) {
				if (ProjectVisited != null)
					ProjectVisited(project);
			}
	
		}
		#endregion

	}
}
