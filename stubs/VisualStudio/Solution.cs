// Part of the Visual Studio stand-in: Visual Studio itself can't run here. The solution, read from
// the .sln file on disk, and its build, done for real by Mono's MSBuild engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;

namespace VisualStudio.Stub
{
	/// <summary>
	/// This stub's ActiveConfiguration always gives a new configuration named "Debug", matching the
	/// Configuration the build engine is given, whereas Visual Studio returns whichever solution
	/// configuration is active.
	/// </summary>
	[Com(typeof(Solution), typeof(_Solution))]
	public class SolutionStub : ComCollection
	{
		private const string SOLUTION_FOLDER = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
		private const string WEB_SITE = "{E24C65DC-7377-472b-9ABA-BC803B73C61A}";
		private readonly Studio studio;
		private readonly SolutionBuildStub solutionBuild;
		private readonly ProjectsStub projects = new ProjectsStub();
		internal readonly List<ProjectStub> AllProjects = new List<ProjectStub>();

		internal SolutionStub(Studio studio, string file) : base(p => ((ProjectStub) p).Name)
		{
			this.studio = studio;
			FullName = file;
			solutionBuild = new SolutionBuildStub(studio);
			string text = File.ReadAllText(file);
			Dictionary<string, ProjectStub> byGuid = new Dictionary<string, ProjectStub>(StringComparer.OrdinalIgnoreCase);
			foreach (Match m in Regex.Matches(text, @"Project\(""(?<kind>[^""]+)""\)\s*=\s*""(?<name>[^""]*)""\s*,\s*""(?<path>[^""]*)""\s*,\s*""(?<guid>[^""]+)""(?<body>.*?)EndProject\b", RegexOptions.Singleline))
			{
				string kind = m.Groups["kind"].Value, name = m.Groups["name"].Value, path = m.Groups["path"].Value;
				ProjectStub project;
				if (kind.Equals(SOLUTION_FOLDER, StringComparison.OrdinalIgnoreCase))
					project = new ProjectStub(studio, name, Constants.vsProjectKindSolutionItems);
				else if (kind.Equals(WEB_SITE, StringComparison.OrdinalIgnoreCase))
				{
					Match port = Regex.Match(m.Groups["body"].Value, @"VWDPort\s*=\s*""(\d+)""");
					string url = path.Contains("://") ? path : "http://localhost:" + (port.Success ? port.Groups[1].Value : "80") + "/" + name;
					project = new ProjectStub(studio, name, WEB_SITE, Studio.FullPath(Directory, path), url);
				}
				else
					project = new ProjectStub(studio, name, kind, Studio.FullPath(Directory, path), null);
				byGuid[m.Groups["guid"].Value] = project;
				AllProjects.Add(project);
			}
			Match nested = Regex.Match(text, @"GlobalSection\(NestedProjects\)(?<body>.*?)EndGlobalSection", RegexOptions.Singleline);
			foreach (Match m in Regex.Matches(nested.Groups["body"].Value, @"(?<child>\{[^}]+\})\s*=\s*(?<parent>\{[^}]+\})"))
				byGuid[m.Groups["parent"].Value].AddSubProject(byGuid[m.Groups["child"].Value]);
			Items.AddRange(AllProjects.Where(p => p.ParentProjectItem == null));
			projects.Items.AddRange(Items);
		}

		public string FullName { get; private set; }
		public string FileName { get { return FullName; } }
		public string Name { get { return Path.GetFileNameWithoutExtension(FullName); } }
		internal string Directory { get { return Path.GetDirectoryName(FullName); } }
		public DteStub DTE { get { return studio.Dte; } }
		public SolutionBuildStub SolutionBuild { get { return solutionBuild; } }
		/// <summary>The top-level projects.</summary>
		public ProjectsStub Projects { get { return projects; } }

		/// <summary>
		/// Only "Name" and "Path" are offered here, while Visual Studio's solution Properties
		/// collection holds many more entries.
		/// </summary>
		public PropertiesStub Properties
		{
			get
			{
				PropertiesStub properties = new PropertiesStub();
				properties.Add("Name", Name);
				properties.Add("Path", FullName);
				return properties;
			}
		}

		/// <summary>The project item of a file of the solution (null when none has it).</summary>
		public ProjectItemStub FindProjectItem(string fileName)
		{
			return AllProjects.SelectMany(p => p.AllItems).FirstOrDefault(i => i.Kind == Constants.vsProjectItemKindPhysicalFile && i.FullPath == fileName);
		}
	}

	[Com(typeof(Projects))]
	public class ProjectsStub : ComCollection
	{
		public ProjectsStub() : base(p => ((ProjectStub) p).Name)
		{
		}
	}

	[Com(typeof(SolutionBuild))]
	public class SolutionBuildStub
	{
		private readonly Studio studio;

		internal SolutionBuildStub(Studio studio)
		{
			this.studio = studio;
			BuildState = vsBuildState.vsBuildStateNotStarted;
		}

		public vsBuildState BuildState { get; private set; }
		/// <summary>The number of projects that failed in the last build.</summary>
		public int LastBuildInfo { get; private set; }
		public SolutionConfigurationStub ActiveConfiguration { get { return new SolutionConfigurationStub(); } }

		/// <summary>
		/// The argument is ignored and the build always runs to the end before returning, unlike
		/// Visual Studio, which returns at once when waitForBuildToFinish is false.
		/// </summary>
		public void Build(bool waitForBuildToFinish)
		{
			Build((IList<ProjectStub>) null);
		}

		/// <summary>Builds these projects, or the whole solution when null, into the "Build" pane.</summary>
		internal void Build(IList<ProjectStub> projects)
		{
			Engine engine = studio.Engine;
			lock (engine)
			{
				BuildState = vsBuildState.vsBuildStateInProgress;
				OutputWindowPaneStub pane = studio.Dte.windows.Output.Pane("Build");
				pane.Clear();
				BuildLogger logger = new BuildLogger(pane);
				engine.RegisterLogger(logger);
				int failed = 0;
				try
				{
					if (projects == null)
						failed = engine.BuildProjectFile(studio.Dte.solution.FullName) ? 0 : Math.Max(1, logger.Failed.Count);
					else
						failed = projects.Count(p => !engine.BuildProjectFile(p.FullName));
				}
				finally
				{
					engine.UnregisterAllLoggers();
				}
				LastBuildInfo = failed;
				BuildState = vsBuildState.vsBuildStateDone;
				studio.Write("Build: " + (failed == 0 ? "succeeded" : "failed"));
			}
		}

		private class BuildLogger : ConsoleLogger
		{
			public readonly HashSet<string> Failed = new HashSet<string>();

			// Mono's logger writes a line per call, without its end.
			public BuildLogger(OutputWindowPaneStub pane) : base(LoggerVerbosity.Minimal, text => pane.OutputString(text.EndsWith("\n") ? text : text + "\n"), null, null)
			{
			}

			public override void Initialize(IEventSource eventSource)
			{
				base.Initialize(eventSource);
				eventSource.ProjectFinished += (sender, e) =>
				{
					if (!e.Succeeded && !e.ProjectFile.EndsWith(".sln"))
						Failed.Add(e.ProjectFile);
				};
			}
		}
	}

	[Com(typeof(SolutionConfiguration))]
	public class SolutionConfigurationStub
	{
		internal const string NAME = "Debug";

		public string Name { get { return NAME; } }
	}
}
