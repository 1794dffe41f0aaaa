// The Visual Studio stand-in (Visual Studio itself can't run here): opens a real solution on disk and
// offers it to the add-in through the EnvDTE interfaces; what the add-in writes into it is logged.
using System;
using EnvDTE;

namespace VisualStudio.Stub
{
	public class Studio
	{
		/// <summary>Opens the .sln file.</summary>
		public Studio(string solutionFile) { throw new NotImplementedException(); }

		/// <summary>The automation object handed to the add-in.</summary>
		public DTE DTE { get { throw new NotImplementedException(); } }

		/// <summary>Each thing the add-in writes into the host, one line each.</summary>
		public event Action<string> Log;

		/// <summary>Creates the add-in's start class, sets it as the AddIn's Object and calls OnConnection.</summary>
		public void Connect(object addIn) { throw new NotImplementedException(); }

		/// <summary>OnDisconnection.</summary>
		public void Disconnect() { throw new NotImplementedException(); }

		/// <summary>Runs a named command (QueryStatus first; refused and false when not enabled).</summary>
		public bool ExecuteCommand(string name, object argument) { throw new NotImplementedException(); }

		/// <summary>Makes the document (path relative to the solution folder, or absolute) active with the caret on the line (1-based).</summary>
		public void OpenDocument(string file, int line) { throw new NotImplementedException(); }

		/// <summary>Makes Solution Explorer active with these items selected: "" for the solution, else "Project", "Project\Folder\File.cs", "Project\References\Name", "SolutionFolder".</summary>
		public void SelectItems(params string[] paths) { throw new NotImplementedException(); }

		/// <summary>Makes the Modules window active, listing these module paths.</summary>
		public void ShowModules(params string[] paths) { throw new NotImplementedException(); }

		/// <summary>Makes the Call Stack window active with the debugger's current frame.</summary>
		public void ShowCallStack(string module, string functionName, string thisType, params string[] argumentNames) { throw new NotImplementedException(); }

		/// <summary>Clicks a command bar button by path, e.g. "Project and Solution Context Menus/Project/Test With/NUnit".</summary>
		public void ClickButton(string path) { throw new NotImplementedException(); }
	}
}
