/*
 * Works out what to test from the IDE's current context: in a code document, the member at the top
 * of the selection; otherwise the items selected in Solution Explorer, expanded into files that
 * have a cref and projects that have an assembly path. The last non-null result is cached so it
 * can be fetched again through FindLastTestTargets. Project traversal is split between
 * ProjectVisitor, which raises ProjectVisited for each project and descends into solution folders,
 * and ProjectCollector, which subscribes to that event and adds a TestTarget for each project that
 * has an assembly path.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

using EnvDTE;
using VSLangProj;
using TortaTec.ManagedAddIns.Services;
using TortaTec.Xml.Documentation;

using TestDriven.TestRunner;

namespace TestDriven.Services{
	public class TestTargetService : Component{
		/// <summary>
		/// Compared with Project.Kind to decide whether a project's items should be searched for
		/// nested projects.
		/// </summary>
		private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

		private DTE dte;

		/// <summary>
		/// Replaced only by a non-null result. A document lookup that fails keeps the previous
		/// targets, but an empty Solution Explorer result replaces them.
		/// </summary>
		private TestTarget[] lastTargets;

		public override ISite Site{
			get{
				return base.Site;
			}
			set{
				base.Site = value;

				if(value!=null){
					dte = (DTE)GetService(typeof(DTE));
				}
			}
		}

		public TestTarget[] FindTestTargets(vsWindowType windowType){
			TestTarget[] retval = findTestTargets(dte, windowType);
			if(retval!=null){
				lastTargets = retval;
			}
			return retval;
		}

		public TestTarget[] FindLastTestTargets(){
			return lastTargets;
		}

		private static TestTarget[] findTestTargets(
			DTE dte,
			vsWindowType windowType)
		{
			// Any window type other than a document window is treated as Solution Explorer.
			switch(windowType){
				case vsWindowType.vsWindowTypeDocument:
					return findDocumentTestTargets(dte);
				default:
					return findSolutionExplorerTestTargets(dte);
			}
		}

		private static TestTarget[] findDocumentTestTargets(DTE dte){
			Document document = dte.ActiveDocument;
			if(document==null){
				return null;
			}

			// Each step below returns null as soon as the document, its text, its project item or
			// its code model is unavailable.
			TextDocument textDocument = (TextDocument)document.Object(@"TextDocument");
			if(textDocument==null){
				return null;
			}

			ProjectItem projectItem = document.ProjectItem;
			if(projectItem==null){
				return null;
			}

			FileCodeModel fileCodeModel = projectItem.FileCodeModel;
			if(fileCodeModel==null){
				return null;
			}

			TextPoint textPoint = getTopPoint(textDocument);
			if(textPoint==null){
				// From VS.NET 2003 we can get selections that are not active documents
				return null;
			}

			// Resolves the code element at the selection's top point; a document yields at most
			// one target.
			CodeElement codeElement = CodeElementUtilities.TryGetCodeElementAt(fileCodeModel, textPoint);
			if(codeElement==null){
				return null;
			}

			string name = CodeElementUtilities.GetNameForMember(codeElement);
			if(name==null){
				return null;
			}
			
			TestTarget testTarget = new TestTarget(codeElement, name);
			return new TestTarget[]{testTarget};
		}

		/// <summary>
		/// Reading the selection's top point can throw a COMException, which is turned into null
		/// here.
		/// </summary>
		private static TextPoint getTopPoint(TextDocument textDocument){
			try{
				return textDocument.Selection.TopPoint;
			}
			catch(System.Runtime.InteropServices.COMException){
				return null;
			}
		}

		private static TestTarget[] findSolutionExplorerTestTargets(DTE dte){
			ArrayList targetList = new ArrayList();

			// Each selected node is checked as a project item first and then as a project or
			// solution.
			Array selectedItems = (Array)getUIHierarchy(dte).SelectedItems;
			foreach(UIHierarchyItem uiHierarchyItem in selectedItems){
				// Check for project item
				ProjectItem projectItem = uiHierarchyItem.Object as ProjectItem;
				if(projectItem!=null){
					collectProjectItem(targetList, projectItem);
				}

				// Check for project
				Project project = uiHierarchyItem.Object as Project;
				if(project!=null){
					// Recursively add testable projects
					collectProjects(project, targetList);
				}
				else{
					// Check for solution (or working folder)
					Solution solution = uiHierarchyItem.Object as Solution;
					if(solution == null && uiHierarchyItem.Object == uiHierarchyItem){
						// We are most likely in a webdev type solution
						solution = dte.Solution;
					}
					if(solution!=null){
						// The collector is not used after this line, but its constructor
						// subscribes it to the visitor's event, which is how the visited projects
						// reach targetList.
						ProjectVisitor visitor = new ProjectVisitor();
						ProjectCollector collector = new ProjectCollector( targetList, visitor);

						visitor.VisitSolution(solution);
					}
				}
			}

			return (TestTarget[])targetList.ToArray(typeof(TestTarget));
		}

		private static void collectProjectItem(ArrayList targetList, ProjectItem projectItem){
			// Physical folders are searched recursively. Items whose Object is a Project go
			// through project collection, and any other item becomes a target only if it yields a
			// cref.
			if(projectItem.Kind==EnvDTE.Constants.vsProjectItemKindPhysicalFolder){
				// Check sub project items
				foreach(ProjectItem pi in projectItem.ProjectItems){
					collectProjectItem(targetList, pi);
				}
			}
			else{
				// Check for project
				Project project = projectItem.Object as Project;
				if(project!=null){
					collectProjects(project, targetList);
				}
				else{
					string cref = ProjectItemUtilities.GetCref(projectItem);
					if( cref!=null ){
						targetList.Add(new TestTarget(projectItem, cref));
					}
				}
			}
		}

		private static void collectProjects(
			Project project,
			ArrayList targetList){
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector(targetList, visitor);
			visitor.VisitProject(project);
		}

		private static UIHierarchy getUIHierarchy(DTE dte){
			Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindSolutionExplorer);
			return (UIHierarchy)window.Object;
		}

		private delegate void ProjectVisitedEventHandler(Project project);

		private class ProjectCollector{
			private ArrayList targetList;

			public ProjectCollector(ArrayList targetList, ProjectVisitor visitor){
				this.targetList = targetList;

				visitor.ProjectVisited += new ProjectVisitedEventHandler(ProjectVisited);
			}

			public void ProjectVisited(Project project)
			{
				// Projects for which no assembly path is found are not added.
				string path = TortaTec.EnvDte.ProjectUtils.GetAssemblyPath(project);
				if(path!=null){
					targetList.Add(new TestTarget( project));
				}
			}

			private static bool isAssembly(string path){
				try{
					return AssemblyName.GetAssemblyName(path)!=null;
				}
				catch(Exception){
					return false;
				}
			}
		}

		private class ProjectVisitor{
			public void VisitSolution(Solution solution){
				// Solution.Item is 1-based, hence i+1. An exception on one project is traced and
				// skipped, so the remaining projects are still visited.
				int count = solution.Count;
				for(int i=0;i<count;i++){
					try{
						Project project = solution.Item(i+1);
						if(project!=null){
							VisitProject(project);
						}
					}
					catch(Exception ex){
						Trace.WriteLine(ex);
					}
				}
			}

			public void VisitSelectedItems(SelectedItems selectedItems){
				foreach(SelectedItem selectedItem in selectedItems){
					VisitSelectedItem(selectedItem);
				}
			}

			public void VisitSelectedItem(SelectedItem selectedItem){
				Project project = selectedItem.Project;
				if(project!=null){
					VisitProject(project);
				}
			}

			/// <summary>
			/// The event is raised before descending, so a solution folder is reported before the
			/// projects nested inside it.
			/// </summary>
			public void VisitProject(Project project){
				OnProjectVisited(project);

				if(project.Kind==PROJECT_KIND_SOLUTION_FOLDER){
					VisitSolutionFolder(project);
				}
			}

			public void VisitSolutionFolder(Project project){
				VisitProjectItems(project.ProjectItems);
			}

			public void VisitProjectItems(ProjectItems projectItems){
				foreach(ProjectItem projectItem in projectItems){
					VisitProjectItem(projectItem);
				}
			}

			/// <summary>
			/// Only items that wrap a Project are visited; plain files inside solution folders are
			/// passed over.
			/// </summary>
			public void VisitProjectItem(ProjectItem projectItem){
				Project project = projectItem.Object as Project;
				if(project!=null){
					VisitProject(project);
				}
			}

			protected void OnProjectVisited(Project project){
				// With no subscribers the event field is null, so the call is skipped.
				if(ProjectVisited!=null){
					ProjectVisited(project);
				}
			}

			public event ProjectVisitedEventHandler ProjectVisited;
		}
	}
}
