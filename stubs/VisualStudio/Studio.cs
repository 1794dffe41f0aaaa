// The Visual Studio stand-in (Visual Studio itself can't run here): opens a real solution on disk and
// offers it to the add-in through the EnvDTE interfaces; what the add-in writes into it is logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using Microsoft.Build.BuildEngine;

namespace VisualStudio.Stub
{
	public class Studio
	{
		internal readonly Engine Engine = new Engine(RuntimeEnvironment.GetRuntimeDirectory()) { DefaultToolsVersion = "4.0" }; // Mono registers its default tasks only once this is set
		private readonly object logLock = new object();
		private readonly DteStub dte;
		private AddInStub addIn;
		private string[] modules = new string[0];
		private string lastShown;

		/// <summary>Opens the .sln file.</summary>
		public Studio(string solutionFile)
		{
			Engine.GlobalProperties.SetProperty("Configuration", SolutionConfigurationStub.NAME);
			dte = new DteStub(this, Path.GetFullPath(solutionFile));
			TextPointStub.Shown += shown;
		}

		/// <summary>The automation object handed to the add-in.</summary>
		public DTE DTE { get { return ComObject.Wrap<DTE>(dte); } }

		internal DteStub Dte { get { return dte; } }

		/// <summary>Each thing the add-in writes into the host, one line each.</summary>
		public event Action<string> Log;

		/// <summary>Creates the add-in's start class, sets it as the AddIn's Object and calls OnConnection.</summary>
		public void Connect(object addIn)
		{
			ProgIdAttribute progId = (ProgIdAttribute) Attribute.GetCustomAttribute(addIn.GetType(), typeof(ProgIdAttribute));
			this.addIn = new AddInStub(dte, progId == null ? addIn.GetType().FullName : progId.Value) { Object = addIn, Connected = true };
			Array custom = new object[0];
			((IDTExtensibility2) addIn).OnConnection(DTE, ext_ConnectMode.ext_cm_Startup, ComObject.Wrap(this.addIn), ref custom);
		}

		/// <summary>OnDisconnection.</summary>
		public void Disconnect()
		{
			TextPointStub.Shown -= shown;
			if (addIn == null || !addIn.Connected)
				return;
			addIn.Connected = false;
			Array custom = new object[0];
			((IDTExtensibility2) addIn.Object).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		/// <summary>Runs a named command (QueryStatus first; refused and false when not enabled).</summary>
		public bool ExecuteCommand(string name, object argument)
		{
			lock (logLock)
				lastShown = null;
			CommandStub command;
			lock (dte.commands.Items)
				command = dte.commands.Items.Cast<CommandStub>().FirstOrDefault(c => c.AddIn != null && c.Name == name);
			IDTCommandTarget target = command == null ? null : command.AddIn.Object as IDTCommandTarget;
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null;
			if (target != null)
				target.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
			{
				Write("Command refused: " + name);
				return false;
			}
			object result = null;
			bool handled = false;
			try
			{
				target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref argument, ref result, ref handled);
			}
			catch (Exception e)
			{
				while (e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				Write("Error: " + e.Message);
			}
			return true;
		}

		/// <summary>Makes the document (path relative to the solution folder, or absolute) active with the caret on the line (1-based).</summary>
		public void OpenDocument(string file, int line)
		{
			DocumentStub document = open(file);
			document.Line = line;
			document.Activate();
		}

		/// <summary>Opens the document (as OpenDocument takes it) with this text, edited and not yet saved.</summary>
		public void EditDocument(string file, string text)
		{
			DocumentStub document = open(file);
			document.Text = text;
			document.Saved = false;
		}

		/// <summary>Makes Solution Explorer active with these items selected: "" for the solution, else "Project", "Project\Folder\File.cs", "Project\References\Name", "SolutionFolder".</summary>
		public void SelectItems(params string[] paths)
		{
			UIHierarchyStub hierarchy = dte.windows.Hierarchy;
			List<UIHierarchyItemStub> items = paths.Select(p => p.Length == 0 ? hierarchy.Root : find(hierarchy.Root, p.Split('\\', '/'))).ToList();
			if (items.Contains(null))
				throw new ArgumentException("No item '" + paths[items.IndexOf(null)] + "' in Solution Explorer");
			lock (hierarchy.Selected)
			{
				hierarchy.Selected.Clear();
				hierarchy.Selected.AddRange(items);
			}
			dte.windows.SolutionExplorer.Activate();
		}

		/// <summary>Makes the Modules window active, listing these module paths.</summary>
		public void ShowModules(params string[] paths)
		{
			modules = paths;
			dte.windows.Modules.Activate();
		}

		/// <summary>Makes the Call Stack window active with the debugger's current frame.</summary>
		public void ShowCallStack(string module, string functionName, string thisType, params string[] argumentNames)
		{
			dte.debugger.CurrentStackFrame = new StackFrameStub(module, functionName, thisType, argumentNames);
			dte.windows.CallStack.Activate();
		}

		/// <summary>Clicks a command bar button by path, e.g. "Project and Solution Context Menus/Project/Test With/NUnit".</summary>
		public void ClickButton(string path)
		{
			string[] names = path.Split('/');
			CommandBarStub bar = dte.commandBars.get_Item(names[0]);
			for (int i = 1; i < names.Length - 1; i++)
				bar = ((CommandBarPopupStub) bar.controls.get_Item(names[i])).CommandBar;
			bar.controls.get_Item(names[names.Length - 1]).Execute();
		}

		internal void Write(string line)
		{
			lock (logLock)
				if (Log != null)
					Log(line);
		}

		/// <summary>Logs "Document: file(line)", once for the same place in a row.</summary>
		internal void ShowLine(string file, int line)
		{
			string text = "Document: " + file + "(" + line + ")";
			lock (logLock)
			{
				if (text == lastShown)
					return;
				lastShown = text;
			}
			Write(text);
		}

		private void shown(string file, int line)
		{
			if (file.StartsWith(dte.solution.Directory + Path.DirectorySeparatorChar))
				ShowLine(file, line);
		}

		/// <summary>Builds the projects of the Solution Explorer selection or of the active document; the solution when it is selected or nothing is.</summary>
		internal void BuildSelection()
		{
			DocumentStub document = dte.activeWindow.Document;
			List<object> targets = document != null ? new List<object> { document.ProjectItem } : dte.windows.Hierarchy.SelectedNow().Select(i => i.Target).ToList();
			if (targets.Count == 0 || targets.Any(t => t is SolutionStub))
			{
				dte.solution.SolutionBuild.Build(null);
				return;
			}
			List<ProjectStub> projects = new List<ProjectStub>();
			foreach (object target in targets)
				if (target is ProjectStub)
					collect((ProjectStub) target, projects);
				else if (target is ProjectItemStub)
					collect(((ProjectItemStub) target).SubProject ?? ((ProjectItemStub) target).ContainingProject, projects);
				else if (target is ReferenceStub)
					collect(((ReferenceStub) target).ContainingProject, projects);
			dte.solution.SolutionBuild.Build(projects);
		}

		/// <summary>Edit.Copy: in the Modules window, puts the modules on the clipboard (name, tag, path, order; tab-separated).</summary>
		internal void Copy()
		{
			if (dte.activeWindow == dte.windows.Modules)
				Clipboard.SetDataObject(string.Join(Environment.NewLine, modules.Select((p, i) => Path.GetFileName(p) + "\t\t" + p + "\t" + (i + 1))), true);
		}

		private static void collect(ProjectStub project, List<ProjectStub> projects)
		{
			if (project.Object != null)
			{
				if (!projects.Contains(project))
					projects.Add(project);
			}
			else
				foreach (ProjectItemStub item in project.ProjectItems.Items)
					if (item.SubProject != null)
						collect(item.SubProject, projects);
		}

		private DocumentStub open(string file)
		{
			string path = FullPath(dte.solution.Directory, file);
			return dte.documents.Open(this, path, dte.solution.FindProjectItem(path));
		}

		/// <summary>The item at the path below the node, or below one of its solution folders.</summary>
		private static UIHierarchyItemStub find(UIHierarchyItemStub node, string[] path)
		{
			UIHierarchyItemStub item = node.Find(path, 0);
			foreach (UIHierarchyItemStub child in node.Children)
				if (item == null && child.Target is ProjectStub && ((ProjectStub) child.Target).Kind == Constants.vsProjectKindSolutionItems)
					item = find(child, path);
			return item;
		}

		internal static string OsPath(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}

		internal static string FullPath(string directory, string path)
		{
			return Path.GetFullPath(Path.Combine(directory, OsPath(path))).TrimEnd(Path.DirectorySeparatorChar);
		}
	}
}
