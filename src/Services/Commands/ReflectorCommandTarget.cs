/*
 * Implements a command that starts the reflector service on whatever the active window points at,
 * chosen by the window's ObjectKind. Solution Explorer passes the paths of selected project
 * references, and the Modules window passes the paths of copied module rows. A document, or
 * Solution Explorer with no reference selected, passes the test targets' assembly paths and a
 * cref. Call Stack and disassembly windows pass the current stack frame's assembly and cref. Every
 * other window starts the service with no arguments.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using EnvDTE;
using TestDriven.Services.Reflector;
using VSLangProj;

namespace TestDriven.Services.Commands
{
	public class ReflectorCommandTarget : Component, IDTCommandTarget
	{
		/// <summary>
		/// Tool window ObjectKind GUIDs, compared with Window.ObjectKind by ordinal, case-sensitive
		/// string equality.
		/// </summary>
		public class ObjectKinds
		{
			public const string SolutionExplorer = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}";
			public const string Modules = "{37ABA9BE-445A-11D3-9949-00C04F68FD0A}";
			public const string Document = "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}";
			public const string CallStack = "{0504FF91-9D61-11D0-A794-00A0C9110051}";
			public const string Dissasembly = "{CF577B8C-4134-11D2-83E5-00C04F9902C1}";
			public const string Output = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}";
		}

		public void Exec(
			string CmdName, 
			vsCommandExecOption ExecuteOption, 
			ref object VariantIn, 
			ref object VariantOut, 
			ref bool handled)
		{
			handled = true;

			DTE dte = (DTE) base.GetService(typeof(DTE));

			ReflectorService reflectorService = (ReflectorService) 
				base.GetService(typeof(ReflectorService));

			Window window = dte.ActiveWindow;
			vsWindowType window_type = window.Type;
			string window_object_kind = window.ObjectKind;

			if (window_object_kind == ObjectKinds.SolutionExplorer)
			{
				UIHierarchy hierarchy = (UIHierarchy) window.Object;
				string[] assemblyFileNames = findReferences(hierarchy);
				if (assemblyFileNames != null && assemblyFileNames.Length > 0)
				{
					reflectorService.Start(assemblyFileNames);
					return;
				}
			}
				
			if (window_object_kind == ObjectKinds.Modules)
			{
				string[] assemblyFileNames = findModules(dte);
				if (assemblyFileNames != null && assemblyFileNames.Length > 0)
				{
					reflectorService.Start(assemblyFileNames);
					return;
				}
			}

			// Solution Explorer reaches this branch only when no project references were selected.
			if (window_object_kind == ObjectKinds.Document ||
				window_object_kind == ObjectKinds.SolutionExplorer)
			{
				TestTargetService testTargetService = (TestTargetService) 
					base.GetService(typeof(TestTargetService));

				TestTarget[] testTargets = testTargetService.FindTestTargets(window_type);
				if (testTargets != null && testTargets.Length > 0)
				{
					ArrayList assemblyPathList = new ArrayList();
					string cref = null;
					// Every target with a resolvable path adds that path, and cref ends up as the
					// last such target's Cref. If no path resolves, Start gets an empty array and
					// a null cref.
					foreach(TestTarget testTarget in testTargets)
					{
						string path = testTarget.GetAssemblyPath();
						if (path != null)
						{
							assemblyPathList.Add(path);
							cref = testTarget.Cref;
						}
					}
						
					string[] assemblyPaths = (string[]) assemblyPathList.ToArray(typeof(string));					
					reflectorService.Start(assemblyPaths, cref);
					return;
				}
			}

			if (window_object_kind == ObjectKinds.CallStack ||
				window_object_kind == ObjectKinds.Dissasembly)
			{
				// Switch to managed code
				if (window_object_kind == ObjectKinds.CallStack)
				{
					// The command, looked up by GUID and ID, is raised only when available;
					// otherwise the stack frame is read as it is.
					Command debugModuleCommand = dte.Commands.Item(
						"{C9DD4A59-47FB-11D2-83E7-00C04F9902C1}", 
						32769);
					object argIn = null;
					object argOut = null;
					if (debugModuleCommand.IsAvailable)
						dte.Commands.Raise(
							debugModuleCommand.Guid, 
							debugModuleCommand.ID, 
							ref argIn,
							ref argOut);
				}

				EnvDTE.StackFrame currentStackFrame = dte.Debugger.CurrentStackFrame;
				string assemblyFile;
				string cref;
				// When no assembly and cref can be derived, only a trace line is written and the
				// service is not started.
				if (StackFrameUtils.GetAssemblyFileAndCref(currentStackFrame, out assemblyFile, out cref))
				{
					Trace.WriteLine(assemblyFile, "AssemblyFile");
					Trace.WriteLine(cref, "Cref");
					reflectorService.Start(assemblyFile, cref);
				}
				else
				{
					Trace.WriteLine("Couldn't get assembly file and cref from stack frame");
				}
			
				return;
			}

			// Reached for any other window kind, and when a Modules or Solution Explorer lookup
			// found no files.
			reflectorService.Start();
		}

		public void QueryStatus(
			string CmdName, 
			vsCommandStatusTextWanted NeededText, 
			ref vsCommandStatus StatusOption, 
			ref object CommandText)
		{
			StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}

		/// <summary>
		/// Collects paths only from selected items whose Object is a VSLangProj Reference. It
		/// returns null when there are none, so the caller moves on to the next branch.
		/// </summary>
		private static string[] findReferences(UIHierarchy hierarchy)
		{
			ArrayList fileList = new ArrayList();
			object[] items = (object[]) hierarchy.SelectedItems;			
			foreach(UIHierarchyItem item in items)
			{
				Reference reference = item.Object as Reference;
				if (reference == null)
					continue;

				string path = reference.Path;
				fileList.Add(path);
			}

			if (fileList.Count == 0)
				return null;

			return (string[]) fileList.ToArray(typeof(string));
		}

		private static string[] findModules(DTE dte)
		{
			ArrayList fileList = new ArrayList();
			// Reads the Modules window by running Edit.Copy and parsing the clipboard text as
			// tab-separated rows, one module per line. This replaces the user's clipboard
			// contents.
			dte.ExecuteCommand("Edit.Copy", "");
			IDataObject data = Clipboard.GetDataObject();
			string tsv = data != null ? (string) data.GetData(typeof(string)) : null;
			if (tsv == null)
				return null;
			System.IO.StringReader reader = new System.IO.StringReader(tsv);
			while(true)
			{
				string line = reader.ReadLine();
				if (line == null)
					break;
				string[] cols = line.Split('\t');
				
				// 0 - Name         (string Module.name)            
				// 1 - Tag          (string Module.tag)             
				// 2 - Path         (string Module.path)            
				// 3 - Order        (short Module.order)            
				// 4 - Flags        (int Module.flags)              
				// 5 - Language     (string Module.language)        
				// 6 - Version      (string Module.version)         
				// 7 - Debug Info   (string Module.symbolPath)

				string path = cols[2];

				fileList.Add(path);
			}

			// Returns an empty array when the copied text has no lines; the caller's Length check
			// treats this like null.
			return (string[]) fileList.ToArray(typeof(string));
		}
	}
}
