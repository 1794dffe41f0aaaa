/*
 * Finds the cref-style name of the first class in a project item's code. It returns null for
 * physical folders, for items without a code model and for files containing no class.
 */
using EnvDTE;
using TortaTec.Xml.Documentation;
using System.Collections;

namespace TestDriven.Services {
	public class ProjectItemUtilities {
		public static string GetCref(ProjectItem projectItem) {
			switch (projectItem.Kind) {
				case Constants.vsProjectItemKindPhysicalFolder:
					return null;
				default:
					return getCrefForDefault(projectItem);
			}
		}

		private static string getCrefForDefault(ProjectItem projectItem) {
			// DTE has a problem with finding codeElements unless we manually open the window.
			FileCodeModel fileCodeModel = projectItem.FileCodeModel;
			if (fileCodeModel == null) {
				return null;
			}
			// The item is opened only after a code model is known to exist.
			projectItem.Open(Constants.vsViewKindPrimary);

			CodeElement firstCodeClass = findFirstClass(fileCodeModel.CodeElements);
			if (firstCodeClass == null) {
				return null;
			}

			return CodeElementUtilities.GetNameForMember(firstCodeClass);
		}

		/// <summary>
		/// Collects every class reachable through namespaces and returns the first in visit order.
		/// </summary>
		private static CodeElement findFirstClass(CodeElements codeElements) {
			IList codeClassList = new ArrayList();
			CodeClassVisitor visitor = new CodeClassVisitor(codeClassList);
			visitor.VisitCodeElements(codeElements);
			if (codeClassList.Count == 0) {
				return null;
			}
			return (CodeElement) codeClassList[0];
		}

		private class CodeClassVisitor {
			private IList codeClassList;
			public CodeClassVisitor(IList codeClassList) {
				this.codeClassList = codeClassList;
			}

			public void VisitCodeElements(CodeElements codeElements) {
				foreach (CodeElement codeElement in codeElements) {
					// Namespaces are searched in place, depth first, so a class inside an earlier
					// namespace comes before a later top-level class. Classes nested inside
					// classes are not visited.
					if (codeElement is CodeNamespace) {
						CodeNamespace codeNamespace = (CodeNamespace) codeElement;
						VisitCodeElements(codeNamespace.Members);
					} else if (codeElement is CodeClass) {
						codeClassList.Add(codeElement);
					}
				}
			}
		}
	}
}
