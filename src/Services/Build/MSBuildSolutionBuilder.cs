/*
 * Builds chosen projects of a solution with the MSBuild engine and reports the results to the
 * host. BuildProjects adds the configuration to the caller's properties and passes everything to a
 * ProjectBuilder. ProjectBuilder runs the build on a separate STA thread and blocks until it ends.
 * Engine console output goes through write, which passes lines that parse as compiler errors or
 * warnings to the host as build tasks and sends the rest as text. Meanwhile TargetPathsLogger
 * fills the caller's targetPaths with each project's output file path as projects start. One
 * engine is created per instance and shared by every build.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EnvDTE;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;
using TestDriven.Services.TestRunner;
using TortaTec.EnvDte;
using ITaskItem = Microsoft.Build.Framework.ITaskItem;
using Thread = System.Threading.Thread;
using BuildTask = TestDriven.Services.Build.BuildTask;

namespace TestDriven.Services.Build {
	/// <summary>
	/// Builds solutions using MSBuild.
	/// </summary>
	public class MSBuildSolutionBuilder : ISolutionBuilder {
		private IHostFeedback hostFeedback;
		private LoggerVerbosity verbosity;
		private string solutionFile;
		private Engine engine;
		
		/// <summary>
		/// Constructs an instance of MSBuildSolutionBuilder.
		/// </summary>
		/// <param name="hostFeedback">Object to use for host feedback.</param>
		/// <param name="verbosity">Logger verbosity to use.</param>
		/// <param name="solutionFile">Solution file to build.</param>
		public MSBuildSolutionBuilder(IHostFeedback hostFeedback, LoggerVerbosity verbosity, string solutionFile) {
			this.hostFeedback = hostFeedback;
			this.verbosity = verbosity;
			this.solutionFile = solutionFile;
			// The engine is given the running runtime's directory as its binaries path.
			string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
			this.engine = new Engine(runtimeDirectory);
			this.engine.DefaultToolsVersion = "4.0"; // Mono's engine registers its default tasks only when this is set
		}
		
		#region ISolutionBuilder Members

		/// <summary>
		/// Builds the given projects.
		/// </summary>
		/// <param name="projectItemNames">Project to build.</param>
		/// <param name="solutionConfiguration">Solution configuration.</param>
		/// <param name="properties">Build properties merged into the build request.</param>
		/// <param name="targetPaths">Target paths generated.</param>
		public bool BuildProjects(
			string[] projectItemNames,
			string solutionConfiguration,
			IDictionary properties,
			IDictionary targetPaths
		) {
			// This writes into the caller's dictionary, replacing any Configuration it already
			// held, so properties must not be null.
			properties["Configuration"] = solutionConfiguration;
			ProjectBuilder projectBuilder = new ProjectBuilder(
				engine, hostFeedback, verbosity, solutionFile, projectItemNames, properties, targetPaths);
			return projectBuilder.Build();
		}

		#endregion
		

		/// <summary>
		/// Holds one build request and its outcome. result stays false unless BuildProjectFile
		/// returns true, so an exception inside run makes Build report failure.
		/// </summary>
		private class ProjectBuilder {
			private Engine engine;
			private IHostFeedback hostFeedback;
			private LoggerVerbosity verbosity;
			private string solutionFile;
			private string[] projectItemNames;
			private IDictionary properties;
			private IDictionary targetPaths;
			private bool result;
			
			public ProjectBuilder(
				Engine engine,
				IHostFeedback hostFeedback,
				LoggerVerbosity verbosity,
				string solutionFile,
				string[] projectItemNames,
				IDictionary properties,
				IDictionary targetPaths
			) {
				this.engine = engine;
				this.hostFeedback = hostFeedback;
				this.verbosity = verbosity;
				this.solutionFile = solutionFile;
				this.projectItemNames = projectItemNames;
				this.properties = properties;
				this.targetPaths = targetPaths;
			}
			
			public bool Build() {
				// Join blocks the caller until run finishes, so result is only read after run has
				// set it.
				Thread thread = new Thread(new ThreadStart(run));
				thread.ApartmentState = ApartmentState.STA;
				thread.Name = "ProjectBuilder";
				thread.Start();
				thread.Join();
				return result;
			}
			
			private void run() {
				// In finally, BuildEnabled is put back and every logger is removed. The next call
				// on the shared engine therefore starts from the same state even when a build
				// throws.
				bool savedBuildEnabled = engine.BuildEnabled;
				try {
					engine.BuildEnabled = true;
					// No colour setter or resetter is given, so output arrives as plain text
					// passed to write.
					ConsoleLogger logger = new ConsoleLogger(
						verbosity,
						new WriteHandler(write),
						null, // ColorSetter
						null //ColorResetter
						);
					engine.RegisterLogger(logger);
					TargetPathsLogger targetPathsLogger = new TargetPathsLogger(targetPaths);
					engine.RegisterLogger(targetPathsLogger);

					// Called before the build starts so the pane is cleared and the seen-task set
					// is rebuilt before the first line arrives.
					hostFeedback.BeginLogging();
					BuildPropertyGroup buildProperties = new BuildPropertyGroup();
					foreach (DictionaryEntry entry in properties) {
						// Every key and value must be a string; anything else fails the cast and
						// is caught below.
						buildProperties.SetProperty((string)entry.Key, (string)entry.Value);
					}

					// Each project item name becomes a solution target name: for example,
					// 'Sln\Folder\My.Tests' becomes 'My_Tests'.
					string[] targetNames = toTargetNames(projectItemNames);
					IDictionary rawTargetOutputs = new Hashtable();
					result = engine.BuildProjectFile(solutionFile, targetNames, buildProperties, rawTargetOutputs);
				} catch (Exception e) {
					Trace.WriteLine(e);
					// Failures are written to the trace and to the output pane instead of being
					// thrown.
					hostFeedback.LogTextMessage(e.Message + Environment.NewLine);
				} finally {
					engine.BuildEnabled = savedBuildEnabled;
					engine.UnregisterAllLoggers();
				}
			}
			
			private void write(string text) {
				if (!text.EndsWith("\n")) text += Environment.NewLine; // Mono's logger hands over lines without their line break
				// Text matching the compiler message pattern, such as 'a.cs(3,5): error CS0103:
				// text', goes to the host as a task; everything else goes as plain text.
				BuildTask buildTask = BuildTask.TryParse(text);
				if (buildTask == null) {
					hostFeedback.LogTextMessage(text);
				} else {
					hostFeedback.LogBuildTask(text, buildTask);
				}
			}

			private static string[] toTargetNames(string[] projectItemNames) {
				string[] targetNames = new string[projectItemNames.Length];
				for (int index = 0; index < projectItemNames.Length; index++) {
					string projectItemName = projectItemNames[index];
					// Keeps the part after the last backslash. A name with no backslash gives
					// LastIndexOf -1, so the whole name is kept.
					string projectName = projectItemName.Substring(projectItemName.LastIndexOf('\\') + 1);
					targetNames[index] = toTargetName(projectName);
				}
				return targetNames;
			}
			
			private static string toTargetName(string projectName) {
				return projectName.Replace('.', '_');
			}
		}

		/// <summary>
		/// Collects target paths.
		/// </summary>
		private class TargetPathsLogger : ConsoleLogger {
			private IDictionary targetPaths;

			public TargetPathsLogger(IDictionary targetPaths) {
				this.targetPaths = targetPaths;
			}

			/// <summary>
			/// Initialize is overridden, so this console logger writes nothing and only listens for
			/// project starts.
			/// </summary>
			public override void Initialize(IEventSource eventSource) {
				eventSource.ProjectStarted +=new ProjectStartedEventHandler(eventSource_ProjectStarted);
			}
		
			private void eventSource_ProjectStarted(object sender, ProjectStartedEventArgs e) {
				string targetPath = findTargetPath(e);
				if (targetPath != null) {
					// Keyed by project file name without extension: 'C:\src\Foo\Foo.csproj' gives
					// 'Foo'. A later project with the same name overwrites the entry.
					string projectName = Path.GetFileNameWithoutExtension(e.ProjectFile);
					targetPaths[projectName] = targetPath;
				}
			}
			
			/// <summary>
			/// Joins the project directory, the _OutputPathItem spec and the file name of the key
			/// output. For example, 'C:\src\Foo', 'bin\Debug\' and 'obj\Debug\Foo.dll' give
			/// 'C:\src\Foo\bin\Debug\Foo.dll'. An absolute output path replaces the project
			/// directory. If either item is missing, the project is skipped.
			/// </summary>
			private static string findTargetPath(ProjectStartedEventArgs e) {
				ITaskItem pathItem = findTaskItem(e.Items, "_OutputPathItem");
				ITaskItem outputItem = findTaskItem(e.Items, "BuiltProjectOutputGroupKeyOutput");
				if (pathItem == null || outputItem == null)
					return null;

				string outputPath = pathItem.ItemSpec;
				string outputFileName = Path.GetFileName(outputItem.ItemSpec);
				string projectDirectory = Path.GetDirectoryName(e.ProjectFile);
				string fullOutputPath = Path.Combine(outputPath, outputFileName);
				return Path.Combine(projectDirectory, fullOutputPath);
			}
			
			private static ITaskItem findTaskItem(IEnumerable items, string name) {
				// Items are read as name/item pairs, and the first item with a matching name is
				// returned.
				foreach (DictionaryEntry entry in items) {
					string key = (string)entry.Key;
					if (key == name)
						return (ITaskItem)entry.Value;					
				}
				return null;
			}
		}
	}
}
