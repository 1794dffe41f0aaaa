// Part of the Visual Studio stand-in: Visual Studio itself can't run here. Projects (old-style
// .csproj files read through Mono's MSBuild engine, solution folders, web sites), their items,
// configuration and references.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EnvDTE;
using Microsoft.Build.BuildEngine;
using VSLangProj;

namespace VisualStudio.Stub
{
	[Com(typeof(EnvDTE.Project))]
	public class ProjectStub
	{
		private readonly Studio studio;
		private readonly ProjectItemsStub projectItems;
		private readonly PropertiesStub properties = new PropertiesStub();
		private readonly VSProjectStub vsProject;
		private readonly ConfigurationManagerStub configurationManager;

		/// <summary>A solution folder.</summary>
		internal ProjectStub(Studio studio, string name, string kind)
		{
			this.studio = studio;
			Name = name;
			Kind = kind;
			FullName = "";
			projectItems = new ProjectItemsStub(this);
		}

		/// <summary>A project file (read when it is an MSBuild project) or a web site (with its browse URL).</summary>
		internal ProjectStub(Studio studio, string name, string kind, string fullName, string url) : this(studio, name, kind)
		{
			FullName = fullName;
			Directory = url != null ? fullName : Path.GetDirectoryName(fullName);
			if (url != null)
			{
				properties.Add("BrowseURL", url);
				foreach (string file in System.IO.Directory.Exists(fullName) ? System.IO.Directory.GetFiles(fullName, "*", SearchOption.AllDirectories) : new string[0])
					addFile(file.Substring(fullName.Length).TrimStart(Path.DirectorySeparatorChar));
				return;
			}
			if (!File.Exists(fullName) || !fullName.EndsWith("proj"))
				return;

			Microsoft.Build.BuildEngine.Project project = new Microsoft.Build.BuildEngine.Project(studio.Engine);
			project.Load(fullName);
			string assemblyName = project.GetEvaluatedProperty("AssemblyName");
			string outputFileName = assemblyName + (project.GetEvaluatedProperty("OutputType") == "Library" ? ".dll" : ".exe");
			string platform = project.GetEvaluatedProperty("Platform");
			// Only this one configuration exists, built from the file's default property values;
			// its ConfigurationName comes from the solution stub rather than from the project's
			// own Configuration property.
			configurationManager = new ConfigurationManagerStub(new ConfigurationStub(platform == "AnyCPU" ? "Any CPU" : platform,
				Studio.OsPath(project.GetEvaluatedProperty("OutputPath")), outputFileName));

			// Only Compile items become project items here; Visual Studio also lists the project's
			// content, resources and other build items.
			foreach (BuildItem item in project.GetEvaluatedItemsByName("Compile"))
				addFile(Studio.OsPath(item.FinalItemSpec));
			vsProject = new VSProjectStub(this);
			foreach (BuildItem item in project.GetEvaluatedItemsByName("Reference"))
			{
				string hintPath = item.GetEvaluatedMetadata("HintPath");
				vsProject.references.Items.Add(new ReferenceStub(this, item.FinalItemSpec.Split(',')[0],
					hintPath.Length == 0 ? null : Studio.FullPath(Directory, hintPath), null));
			}
			foreach (BuildItem item in project.GetEvaluatedItemsByName("ProjectReference"))
			{
				string referenceName = item.GetEvaluatedMetadata("Name");
				string file = Studio.FullPath(Directory, item.FinalItemSpec);
				vsProject.references.Items.Add(new ReferenceStub(this, referenceName.Length == 0 ? Path.GetFileNameWithoutExtension(file) : referenceName, null, file));
			}
		}

		public string Name { get; set; }
		public string Kind { get; private set; }
		public string FullName { get; private set; }
		public string FileName { get { return FullName; } }
		public string UniqueName { get { return FullName.Length == 0 ? Name : FullName.Substring(studio.Dte.solution.Directory.Length + 1); } }
		public ProjectItemStub ParentProjectItem { get; private set; }
		public ProjectItemsStub ProjectItems { get { return projectItems; } }
		public PropertiesStub Properties { get { return properties; } }
		public ConfigurationManagerStub ConfigurationManager { get { return configurationManager; } }
		public VSProjectStub Object { get { return vsProject; } }
		public DteStub DTE { get { return studio.Dte; } }
		internal Studio Studio { get { return studio; } }
		/// <summary>The project's folder (a web site's is the site itself).</summary>
		internal string Directory { get; private set; }

		/// <summary>The built assembly (null when the project has no configuration).</summary>
		internal string AssemblyPath
		{
			get
			{
				ConfigurationStub configuration = configurationManager == null ? null : configurationManager.ActiveConfiguration;
				return configuration == null ? null : Path.Combine(Path.Combine(Directory, configuration.OutputPath), configuration.OutputFileName);
			}
		}

		/// <summary>Every item and folder, at any depth.</summary>
		internal IEnumerable<ProjectItemStub> AllItems
		{
			get { return projectItems.All(); }
		}

		/// <summary>Puts a project into this solution folder.</summary>
		internal void AddSubProject(ProjectStub project)
		{
			project.ParentProjectItem = new ProjectItemStub(this, project.Name, Constants.vsProjectItemKindSolutionItems, project.FullName, project);
			projectItems.Items.Add(project.ParentProjectItem);
		}

		private void addFile(string relativePath)
		{
			ProjectItemsStub items = projectItems;
			string[] names = relativePath.Split(Path.DirectorySeparatorChar);
			string path = Directory;
			for (int i = 0; i < names.Length; i++)
			{
				path = Path.Combine(path, names[i]);
				ProjectItemStub item = items.Items.Cast<ProjectItemStub>().FirstOrDefault(p => p.Name == names[i]);
				if (item == null)
				{
					item = new ProjectItemStub(this, names[i], i < names.Length - 1 ? Constants.vsProjectItemKindPhysicalFolder : Constants.vsProjectItemKindPhysicalFile, path, null);
					items.Items.Add(item);
				}
				items = item.ProjectItems;
			}
		}
	}

	[Com(typeof(ProjectItems))]
	public class ProjectItemsStub : ComCollection
	{
		private readonly ProjectStub project;

		internal ProjectItemsStub(ProjectStub project) : base(i => ((ProjectItemStub) i).Name)
		{
			this.project = project;
		}

		public ProjectStub ContainingProject { get { return project; } }
		public DteStub DTE { get { return project.DTE; } }

		internal IEnumerable<ProjectItemStub> All()
		{
			return Items.Cast<ProjectItemStub>().SelectMany(i => new[] { i }.Concat(i.ProjectItems.All()));
		}
	}

	[Com(typeof(ProjectItem))]
	public class ProjectItemStub
	{
		private readonly ProjectStub project;
		private readonly ProjectItemsStub projectItems;
		private readonly ProjectStub subProject;
		private FileCodeModel fileCodeModel;

		internal ProjectItemStub(ProjectStub project, string name, string kind, string fullPath, ProjectStub subProject)
		{
			this.project = project;
			this.subProject = subProject;
			Name = name;
			Kind = kind;
			FullPath = fullPath;
			projectItems = new ProjectItemsStub(project);
		}

		public string Name { get; set; }
		public string Kind { get; private set; }
		internal string FullPath { get; private set; }
		public ProjectStub ContainingProject { get { return project; } }
		public ProjectItemsStub ProjectItems { get { return projectItems; } }
		public ProjectStub SubProject { get { return subProject; } }
		/// <summary>
		/// Object is the subproject, so it is null for files and folders, where Visual Studio
		/// returns a language-specific item object such as VSProjectItem for a C# file.
		/// </summary>
		public object Object { get { return subProject; } }
		public DteStub DTE { get { return project.DTE; } }

		/// <summary>The code model of a C# file (parsed once), else null.</summary>
		public FileCodeModel FileCodeModel
		{
			get
			{
				// The file on disk is parsed once and cached, so later edits or saves don't change
				// this model, unlike Visual Studio's, which follows the document's text.
				if (fileCodeModel == null && Kind == Constants.vsProjectItemKindPhysicalFile && FullPath.EndsWith(".cs"))
					fileCodeModel = CodeModel.Parse(FullPath, ComObject.Wrap<ProjectItem>(this));
				return fileCodeModel;
			}
		}

		/// <summary>The open document, else null.</summary>
		public DocumentStub Document
		{
			get { return DTE.documents.Find(FullPath); }
		}

		/// <summary>Opens the document (it doesn't become active).</summary>
		public WindowStub Open(string viewKind)
		{
			// viewKind is ignored here, and the document always opens in its text window, whereas
			// in Visual Studio the view kind chooses the view, such as code or designer.
			return DTE.documents.Open(project.Studio, FullPath, this).Window;
		}
	}

	[Com(typeof(ConfigurationManager))]
	public class ConfigurationManagerStub
	{
		internal ConfigurationManagerStub(ConfigurationStub active)
		{
			ActiveConfiguration = active;
		}

		public ConfigurationStub ActiveConfiguration { get; private set; }
	}

	[Com(typeof(Configuration))]
	public class ConfigurationStub
	{
		private readonly PropertiesStub properties = new PropertiesStub();
		private readonly OutputGroupsStub outputGroups = new OutputGroupsStub();

		internal ConfigurationStub(string platformName, string outputPath, string outputFileName)
		{
			PlatformName = platformName;
			OutputPath = outputPath;
			OutputFileName = outputFileName;
			properties.Add("OutputPath", outputPath);
			outputGroups.Items.Add(new OutputGroupStub("Built", outputFileName));
		}

		public string ConfigurationName { get { return SolutionConfigurationStub.NAME; } }
		public string PlatformName { get; private set; }
		internal string OutputPath { get; private set; }
		internal string OutputFileName { get; private set; }
		public PropertiesStub Properties { get { return properties; } }
		public OutputGroupsStub OutputGroups { get { return outputGroups; } }
	}

	[Com(typeof(OutputGroups))]
	public class OutputGroupsStub : ComCollection
	{
		public OutputGroupsStub() : base(g => ((OutputGroupStub) g).CanonicalName)
		{
		}
	}

	[Com(typeof(OutputGroup))]
	public class OutputGroupStub
	{
		private readonly string[] fileNames;

		internal OutputGroupStub(string canonicalName, params string[] fileNames)
		{
			CanonicalName = canonicalName;
			this.fileNames = fileNames;
		}

		public string CanonicalName { get; private set; }
		public object FileNames { get { return fileNames.Cast<object>().ToArray(); } }
	}

	[Com(typeof(VSProject))]
	public class VSProjectStub
	{
		private readonly ProjectStub project;
		internal readonly ReferencesStub references;

		internal VSProjectStub(ProjectStub project)
		{
			this.project = project;
			references = new ReferencesStub(project);
		}

		public ProjectStub Project { get { return project; } }
		public ReferencesStub References { get { return references; } }
		public DteStub DTE { get { return project.DTE; } }
	}

	[Com(typeof(References))]
	public class ReferencesStub : ComCollection
	{
		private readonly ProjectStub project;

		internal ReferencesStub(ProjectStub project) : base(r => ((ReferenceStub) r).Name)
		{
			this.project = project;
		}

		public ProjectStub ContainingProject { get { return project; } }
	}

	[Com(typeof(Reference))]
	public class ReferenceStub
	{
		private readonly ProjectStub project;
		private readonly string hintPath;
		private readonly string projectFile;

		internal ReferenceStub(ProjectStub project, string name, string hintPath, string projectFile)
		{
			this.project = project;
			this.hintPath = hintPath;
			this.projectFile = projectFile;
			Name = name;
		}

		public string Name { get; private set; }
		public ProjectStub ContainingProject { get { return project; } }
		public DteStub DTE { get { return project.DTE; } }

		/// <summary>The project that this reference builds on, else null.</summary>
		public ProjectStub SourceProject
		{
			get { return projectFile == null ? null : project.DTE.solution.AllProjects.FirstOrDefault(p => p.FullName == projectFile); }
		}

		/// <summary>The hint path, the referenced project's built assembly, or the framework's assembly.</summary>
		public string Path
		{
			get
			{
				if (hintPath != null)
					return hintPath;
				if (projectFile != null)
					return SourceProject == null ? null : SourceProject.AssemblyPath;
				try
				{
					return Assembly.Load(Name).Location;
				}
				catch (IOException)
				{
#pragma warning disable 618
					Assembly assembly = Assembly.LoadWithPartialName(Name);
#pragma warning restore 618
					return assembly == null ? null : assembly.Location;
				}
			}
		}
	}
}
