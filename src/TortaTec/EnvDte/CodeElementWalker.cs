using System;
using EnvDTE;

namespace TortaTec.EnvDte
{
	/// <summary>
	/// Walks the projects (and the sub projects of solution folders), their items, and the
	/// namespaces, classes, interfaces and functions of the items' code; a node's children are
	/// walked only when the visitor's Visit for it returns true. An exception while walking a
	/// node goes to Visit(Exception) and the walk goes on with the next node.
	/// </summary>
	internal class CodeElementWalker
	{
		public static void Walk(ICodeElementVisitor visitor, Solution solution)
		{
			try
			{
				foreach (Project project in solution.Projects)
					walk(visitor, project);
			}
			catch (Exception e)
			{
				visitor.Visit(e);
			}
		}

		private static void walk(ICodeElementVisitor visitor, Project project)
		{
			try
			{
				if (visitor.Visit(project) && project.ProjectItems != null)
					walk(visitor, project.ProjectItems);
			}
			catch (Exception e)
			{
				visitor.Visit(e);
			}
		}

		private static void walk(ICodeElementVisitor visitor, ProjectItems projectItems)
		{
			foreach (ProjectItem projectItem in projectItems)
			{
				try
				{
					if (!visitor.Visit(projectItem))
						continue;
					if (projectItem.SubProject != null)
						walk(visitor, projectItem.SubProject);
					if (projectItem.FileCodeModel != null)
						walk(visitor, projectItem.FileCodeModel.CodeElements);
					if (projectItem.ProjectItems != null)
						walk(visitor, projectItem.ProjectItems);
				}
				catch (Exception e)
				{
					visitor.Visit(e);
				}
			}
		}

		private static void walk(ICodeElementVisitor visitor, CodeElements codeElements)
		{
			foreach (CodeElement codeElement in codeElements)
			{
				try
				{
					bool children;
					switch (codeElement.Kind)
					{
						case vsCMElement.vsCMElementNamespace:
							children = visitor.Visit((CodeNamespace) codeElement);
							break;
						case vsCMElement.vsCMElementClass:
							children = visitor.Visit((CodeClass) codeElement);
							break;
						case vsCMElement.vsCMElementInterface:
							children = visitor.Visit((CodeInterface) codeElement);
							break;
						case vsCMElement.vsCMElementFunction:
							visitor.Visit((CodeFunction) codeElement);
							children = false;
							break;
						default:
							children = false;
							break;
					}
					if (children)
						walk(visitor, codeElement.Children);
				}
				catch (Exception e)
				{
					visitor.Visit(e);
				}
			}
		}
	}
}
