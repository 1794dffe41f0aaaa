// Part of the Visual Studio stand-in: Visual Studio itself can't run here. The automation object
// (DTE), the add-in's AddIn, the status bar, item operations, property collections and the base of
// the stand-in's collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.Build.Framework;

namespace VisualStudio.Stub
{
	/// <summary>A collection: Item by 1-based number or by name (ArgumentException when absent); enumerates proxies.</summary>
	public class ComCollection : IEnumerable
	{
		internal readonly List<object> Items = new List<object>();
		private readonly Func<object, string> nameOf;

		public ComCollection(Func<object, string> nameOf)
		{
			this.nameOf = nameOf;
		}

		public int Count
		{
			get { lock (Items) return Items.Count; }
		}

		public object Item(object index)
		{
			lock (Items)
			{
				if (index is int && (int) index >= 1 && (int) index <= Items.Count)
					return Items[(int) index - 1];
				string name = index as string;
				object item = Items.FirstOrDefault(i => name != null && string.Equals(nameOf(i), name, StringComparison.OrdinalIgnoreCase));
				if (item == null)
					throw new ArgumentException("No item '" + index + "'");
				return item;
			}
		}

		public IEnumerator GetEnumerator()
		{
			lock (Items) return Items.Select(ComObject.Wrap).ToList().GetEnumerator();
		}
	}

	[Com(typeof(DTE), typeof(_DTE))]
	public class DteStub
	{
		private readonly Studio studio;
		internal readonly SolutionStub solution;
		internal readonly WindowsStub windows;
		internal readonly CommandsStub commands;
		internal readonly CommandBarsStub commandBars = new CommandBarsStub();
		internal readonly DocumentsStub documents = new DocumentsStub();
		internal readonly DebuggerStub debugger = new DebuggerStub();
		internal readonly WindowStub mainWindow;
		private readonly StatusBarStub statusBar;
		private readonly ItemOperationsStub itemOperations;
		internal WindowStub activeWindow;

		internal DteStub(Studio studio, string solutionFile)
		{
			this.studio = studio;
			windows = new WindowsStub(studio);
			commands = new CommandsStub(studio);
			statusBar = new StatusBarStub(studio);
			itemOperations = new ItemOperationsStub(studio);
			mainWindow = new WindowStub(studio, "Microsoft Visual Studio", Constants.vsWindowKindMainWindow, vsWindowType.vsWindowTypeMainWindow, null);
			solution = new SolutionStub(studio, solutionFile);
			windows.Init(solution);
			activeWindow = windows.SolutionExplorer;
		}

		public DteStub DTE { get { return this; } }
		/// <summary>
		/// Fixed at 8.0 in this stub; Visual Studio reports the version actually running.
		/// </summary>
		public string Version { get { return "8.0"; } }
		public SolutionStub Solution { get { return solution; } }
		public WindowsStub Windows { get { return windows; } }
		public CommandsStub Commands { get { return commands; } }
		public CommandBarsStub CommandBars { get { return commandBars; } }
		public DocumentsStub Documents { get { return documents; } }
		public DebuggerStub Debugger { get { return debugger; } }
		public StatusBarStub StatusBar { get { return statusBar; } }
		public ItemOperationsStub ItemOperations { get { return itemOperations; } }
		public WindowStub MainWindow { get { return mainWindow; } }
		public WindowStub ActiveWindow { get { return activeWindow; } }
		public DocumentStub ActiveDocument { get { return documents.Active; } }

		public SelectedItemsStub SelectedItems
		{
			get
			{
				SelectedItemsStub items = new SelectedItemsStub(studio);
				if (activeWindow.Document != null)
					items.Items.Add(new SelectedItemStub(studio, activeWindow.Document.Name, null, activeWindow.Document.ProjectItem));
				else
					foreach (UIHierarchyItemStub item in windows.Hierarchy.SelectedNow())
						items.Items.Add(new SelectedItemStub(studio, item.Name, item.Target as ProjectStub, item.Target as ProjectItemStub));
				return items;
			}
		}

		public PropertiesStub get_Properties(string category, string page)
		{
			// Only this one category and page exist here, with the single property
			// MSBuildOutputVerbosity fixed at Minimal; Visual Studio offers many pages and
			// properties.
			if (category != "Environment" || page != "ProjectsAndSolution")
				throw new ArgumentException("No properties " + category + "/" + page);
			PropertiesStub properties = new PropertiesStub();
			properties.Add("MSBuildOutputVerbosity", (int) LoggerVerbosity.Minimal);
			return properties;
		}

		public void ExecuteCommand(string commandName, string commandArgs)
		{
			studio.Write("Executed: " + commandName);
			commands.Find(commandName).Run(commandArgs);
		}
	}

	[Com(typeof(AddIn))]
	public class AddInStub
	{
		internal readonly DteStub dte;

		internal AddInStub(DteStub dte, string progID)
		{
			this.dte = dte;
			ProgID = progID;
		}

		public string ProgID { get; private set; }
		public string Guid { get; } = System.Guid.NewGuid().ToString("B").ToUpper();
		public string Name { get { return ProgID; } }
		public object Object { get; set; }
		public bool Connected { get; set; }
		public DteStub DTE { get { return dte; } }
	}

	[Com(typeof(StatusBar))]
	public class StatusBarStub
	{
		private readonly Studio studio;
		private string text = "";

		internal StatusBarStub(Studio studio)
		{
			this.studio = studio;
		}

		public string Text
		{
			get { return text; }
			set
			{
				text = value;
				studio.Write("StatusBar: " + value);
			}
		}

		/// <summary>
		/// Animate and Progress do nothing in this stub, while Visual Studio shows an animation or
		/// a progress bar in its status bar.
		/// </summary>
		public void Animate(bool on, object animationType)
		{
		}

		public void Progress(bool inProgress, string label, int amountCompleted, int total)
		{
		}

		public void Clear()
		{
			text = "";
		}
	}

	[Com(typeof(ItemOperations))]
	public class ItemOperationsStub
	{
		private readonly Studio studio;

		internal ItemOperationsStub(Studio studio)
		{
			this.studio = studio;
		}

		/// <summary>
		/// Only logs the URL and returns null, where Visual Studio opens the URL in a window and
		/// returns that window.
		/// </summary>
		public WindowStub Navigate(string url, vsNavigateOptions options)
		{
			studio.Write("Navigate: " + url);
			return null;
		}
	}

	[Com(typeof(Properties))]
	public class PropertiesStub : ComCollection
	{
		public PropertiesStub() : base(p => ((PropertyStub) p).Name)
		{
		}

		internal void Add(string name, object value)
		{
			Items.Add(new PropertyStub(name, value));
		}
	}

	[Com(typeof(Property))]
	public class PropertyStub
	{
		internal PropertyStub(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public object Value { get; set; }
	}
}
