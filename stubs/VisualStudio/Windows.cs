// Part of the Visual Studio stand-in: Visual Studio itself can't run here. The windows: Solution
// Explorer (a UIHierarchy of the solution with its selection), the Output window and its panes,
// the Task List, Modules and Call Stack.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnvDTE;

namespace VisualStudio.Stub
{
	[Com(typeof(Windows))]
	public class WindowsStub : ComCollection
	{
		internal const string MODULES = "{37ABA9BE-445A-11D3-9949-00C04F68FD0A}";
		private readonly Studio studio;
		internal WindowStub SolutionExplorer, Modules, CallStack;
		internal UIHierarchyStub Hierarchy;
		internal readonly OutputWindowStub Output;

		internal WindowsStub(Studio studio) : base(w => ((WindowStub) w).ObjectKind)
		{
			this.studio = studio;
			Output = new OutputWindowStub(studio);
		}

		/// <summary>Creates the tool windows once the solution is open.</summary>
		internal void Init(SolutionStub solution)
		{
			Hierarchy = new UIHierarchyStub(studio, solution);
			Items.Add(SolutionExplorer = new WindowStub(studio, "Solution Explorer", Constants.vsWindowKindSolutionExplorer, vsWindowType.vsWindowTypeSolutionExplorer, Hierarchy));
			Items.Add(new WindowStub(studio, "Output", Constants.vsWindowKindOutput, vsWindowType.vsWindowTypeOutput, Output));
			Items.Add(new WindowStub(studio, "Task List", Constants.vsWindowKindTaskList, vsWindowType.vsWindowTypeTaskList, new TaskListStub(studio)));
			Items.Add(Modules = new WindowStub(studio, "Modules", MODULES, vsWindowType.vsWindowTypeToolWindow, null));
			Items.Add(CallStack = new WindowStub(studio, "Call Stack", Constants.vsWindowKindCallStack, vsWindowType.vsWindowTypeCallStack, null));
		}

		public DteStub DTE { get { return studio.Dte; } }
	}

	[Com(typeof(Window))]
	public class WindowStub
	{
		private readonly Studio studio;
		private readonly object obj;

		internal WindowStub(Studio studio, string caption, string objectKind, vsWindowType type, object obj)
		{
			this.studio = studio;
			this.obj = obj;
			Caption = caption;
			ObjectKind = objectKind;
			Type = type;
		}

		public string Caption { get; set; }
		public string ObjectKind { get; private set; }
		public string Kind { get { return ObjectKind; } }
		public vsWindowType Type { get; private set; }
		public object Object { get { return obj; } }
		/// <summary>
		/// This stub always gives a zero handle, whereas a Visual Studio window gives its real
		/// native window handle.
		/// </summary>
		public IntPtr HWnd { get { return IntPtr.Zero; } }
		public bool Visible { get; set; }
		public DteStub DTE { get { return studio.Dte; } }
		/// <summary>The document shown in a document window, else null.</summary>
		public DocumentStub Document { get; internal set; }
		public ProjectItemStub ProjectItem { get { return Document == null ? null : Document.ProjectItem; } }

		/// <summary>Makes this the active window (a document window also the active document).</summary>
		public void Activate()
		{
			Visible = true;
			if (Document != null)
				studio.Dte.documents.Active = Document;
			studio.Dte.activeWindow = this;
		}
	}

	[Com(typeof(UIHierarchy))]
	public class UIHierarchyStub
	{
		private readonly Studio studio;
		internal readonly UIHierarchyItemStub Root;
		internal readonly List<UIHierarchyItemStub> Selected = new List<UIHierarchyItemStub>();

		internal UIHierarchyStub(Studio studio, SolutionStub solution)
		{
			this.studio = studio;
			Root = new UIHierarchyItemStub(this, solution.Name, solution);
			foreach (ProjectStub project in solution.Items)
				addProject(Root, project);
		}

		private void addProject(UIHierarchyItemStub parent, ProjectStub project)
		{
			UIHierarchyItemStub node = parent.Add(project.Name, project);
			if (project.Object != null)
			{
				UIHierarchyItemStub references = node.Add("References", null);
				foreach (ReferenceStub reference in project.Object.references.Items)
					references.Add(reference.Name, reference);
			}
			addItems(node, project.ProjectItems);
		}

		private void addItems(UIHierarchyItemStub node, ProjectItemsStub items)
		{
			foreach (ProjectItemStub item in items.Items)
				if (item.SubProject != null)
					addProject(node, item.SubProject);
				else
					addItems(node.Add(item.Name, item), item.ProjectItems);
		}

		public DteStub DTE { get { return studio.Dte; } }

		/// <summary>The selected items, an object[] of UIHierarchyItem.</summary>
		public object SelectedItems
		{
			get { return SelectedNow().Select(ComObject.Wrap).ToArray(); }
		}

		internal UIHierarchyItemStub[] SelectedNow()
		{
			lock (Selected) return Selected.ToArray();
		}

		/// <summary>The item at a path of names such as "Solution\Project\Folder\File.cs".</summary>
		public UIHierarchyItemStub GetItem(string names)
		{
			string[] path = names.Split('\\');
			UIHierarchyItemStub item = string.Equals(path[0], Root.Name, StringComparison.OrdinalIgnoreCase) ? Root.Find(path, 1) : null;
			if (item == null)
				throw new ArgumentException("No item '" + names + "'");
			return item;
		}
	}

	[Com(typeof(UIHierarchyItem))]
	public class UIHierarchyItemStub
	{
		private readonly UIHierarchyStub hierarchy;
		internal readonly List<UIHierarchyItemStub> Children = new List<UIHierarchyItemStub>();
		internal readonly object Target;

		internal UIHierarchyItemStub(UIHierarchyStub hierarchy, string name, object target)
		{
			this.hierarchy = hierarchy;
			Name = name;
			Target = target;
		}

		public string Name { get; private set; }
		/// <summary>The Solution, Project, ProjectItem or Reference this item shows.</summary>
		public object Object { get { return Target; } }
		public DteStub DTE { get { return hierarchy.DTE; } }

		public bool IsSelected
		{
			get { lock (hierarchy.Selected) return hierarchy.Selected.Contains(this); }
		}

		/// <summary>
		/// In this stub, any selection type other than Select and Toggle (Extend among them) just
		/// adds this one item to the selection, whereas Visual Studio's Extend selects the whole
		/// range up to the item.
		/// </summary>
		public void Select(vsUISelectionType how)
		{
			lock (hierarchy.Selected)
			{
				bool selected = hierarchy.Selected.Remove(this);
				if (how == vsUISelectionType.vsUISelectionTypeSelect)
					hierarchy.Selected.Clear();
				if (how != vsUISelectionType.vsUISelectionTypeToggle || !selected)
					hierarchy.Selected.Add(this);
			}
		}

		internal UIHierarchyItemStub Add(string name, object target)
		{
			UIHierarchyItemStub child = new UIHierarchyItemStub(hierarchy, name, target);
			Children.Add(child);
			return child;
		}

		/// <summary>The item at path[index..] below this one, else null.</summary>
		internal UIHierarchyItemStub Find(string[] path, int index)
		{
			if (index == path.Length)
				return this;
			UIHierarchyItemStub child = Children.FirstOrDefault(c => string.Equals(c.Name, path[index], StringComparison.OrdinalIgnoreCase));
			return child == null ? null : child.Find(path, index + 1);
		}
	}

	[Com(typeof(SelectedItems))]
	public class SelectedItemsStub : ComCollection
	{
		private readonly Studio studio;

		internal SelectedItemsStub(Studio studio) : base(i => ((SelectedItemStub) i).Name)
		{
			this.studio = studio;
		}

		public DteStub DTE { get { return studio.Dte; } }
	}

	[Com(typeof(SelectedItem))]
	public class SelectedItemStub
	{
		private readonly Studio studio;

		internal SelectedItemStub(Studio studio, string name, ProjectStub project, ProjectItemStub projectItem)
		{
			this.studio = studio;
			Name = name;
			Project = project;
			ProjectItem = projectItem;
		}

		public string Name { get; private set; }
		public ProjectStub Project { get; private set; }
		public ProjectItemStub ProjectItem { get; private set; }
		public DteStub DTE { get { return studio.Dte; } }
	}

	[Com(typeof(OutputWindow))]
	public class OutputWindowStub
	{
		private readonly Studio studio;
		private readonly OutputWindowPanesStub panes;

		internal OutputWindowStub(Studio studio)
		{
			this.studio = studio;
			panes = new OutputWindowPanesStub(this);
			panes.Add("Build");
		}

		public OutputWindowPanesStub OutputWindowPanes { get { return panes; } }
		public OutputWindowPaneStub ActivePane { get; internal set; }
		public DteStub DTE { get { return studio.Dte; } }
		internal Studio Studio { get { return studio; } }

		/// <summary>The pane of that name, added when absent.</summary>
		internal OutputWindowPaneStub Pane(string name)
		{
			lock (panes.Items)
				return (OutputWindowPaneStub) panes.Items.FirstOrDefault(p => ((OutputWindowPaneStub) p).Name == name) ?? panes.Add(name);
		}
	}

	[Com(typeof(OutputWindowPanes))]
	public class OutputWindowPanesStub : ComCollection
	{
		private readonly OutputWindowStub outputWindow;

		internal OutputWindowPanesStub(OutputWindowStub outputWindow) : base(p => ((OutputWindowPaneStub) p).Name)
		{
			this.outputWindow = outputWindow;
		}

		public OutputWindowPaneStub Add(string name)
		{
			OutputWindowPaneStub pane = new OutputWindowPaneStub(outputWindow, name);
			lock (Items) Items.Add(pane);
			return pane;
		}

		public OutputWindowStub Parent { get { return outputWindow; } }
	}

	[Com(typeof(OutputWindowPane))]
	public class OutputWindowPaneStub
	{
		private readonly OutputWindowStub outputWindow;
		private readonly StringBuilder line = new StringBuilder();

		internal OutputWindowPaneStub(OutputWindowStub outputWindow, string name)
		{
			this.outputWindow = outputWindow;
			Name = name;
		}

		public string Name { get; private set; }
		public DteStub DTE { get { return outputWindow.DTE; } }

		/// <summary>Logs each completed line as "Output/pane: line".</summary>
		public void OutputString(string text)
		{
			lock (line)
				foreach (char c in text)
					if (c == '\n')
					{
						outputWindow.Studio.Write("Output/" + Name + ": " + line.ToString().TrimEnd('\r'));
						line.Length = 0;
					}
					else
						line.Append(c);
		}

		/// <summary>
		/// This stub drops only the partly written line; lines already completed have gone to the
		/// log and stay there, whereas Visual Studio empties all of the pane's text.
		/// </summary>
		public void Clear()
		{
			lock (line) line.Length = 0;
		}

		public void Activate()
		{
			outputWindow.ActivePane = this;
		}

		/// <summary>Adds a task list item and writes the text.</summary>
		public void OutputTaskItemString(string text, vsTaskPriority priority, string subCategory, vsTaskIcon icon, string fileName, int line, string description, bool force)
		{
			TaskListStub taskList = (TaskListStub) outputWindow.DTE.windows.Items.Cast<WindowStub>().First(w => w.Type == vsWindowType.vsWindowTypeTaskList).Object;
			taskList.TaskItems.Add("", subCategory, description, priority, icon, false, fileName, line, true, true);
			OutputString(text);
		}
	}

	[Com(typeof(TaskList))]
	public class TaskListStub
	{
		private readonly Studio studio;
		private readonly TaskItemsStub taskItems;

		internal TaskListStub(Studio studio)
		{
			this.studio = studio;
			taskItems = new TaskItemsStub(studio);
		}

		public TaskItemsStub TaskItems { get { return taskItems; } }
		public DteStub DTE { get { return studio.Dte; } }
	}

	[Com(typeof(TaskItems))]
	public class TaskItemsStub : ComCollection
	{
		private readonly Studio studio;

		internal TaskItemsStub(Studio studio) : base(t => ((TaskItemStub) t).Description)
		{
			this.studio = studio;
		}

		/// <summary>Adds an item and logs "Task: file(line): description" (the description's first line).</summary>
		public TaskItemStub Add(string category, string subCategory, string description, vsTaskPriority priority, object icon, bool checkable, string file, int line, bool canUserDelete, bool flushItem)
		{
			TaskItemStub item = new TaskItemStub { Category = category, SubCategory = subCategory, Description = description, Priority = priority, FileName = file, Line = line };
			lock (Items) Items.Add(item);
			studio.Write("Task: " + file + "(" + line + "): " + description.Split('\n')[0].TrimEnd('\r'));
			return item;
		}
	}

	[Com(typeof(TaskItem))]
	public class TaskItemStub
	{
		public string Category { get; set; }
		public string SubCategory { get; set; }
		public string Description { get; set; }
		public vsTaskPriority Priority { get; set; }
		public string FileName { get; set; }
		public int Line { get; set; }
	}
}
