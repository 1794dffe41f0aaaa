/*
 * Converts between the host's code model and XML documentation IDs. GetNameForMember builds an ID
 * from an element. FindCodeElement walks the solution with CodeElementFinder, which matches on
 * full names and then confirms by rebuilding the ID, so overloads are told apart by their
 * parameter lists. TryGetCodeElementAt asks the file's code model for the element at a point once
 * for each kind, and keeps the one whose start comes last, which is the innermost.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using EnvDTE;
using TortaTec.EnvDte;

namespace TortaTec.Xml.Documentation
{
	public class CodeElementUtilities
	{
		/// <summary>
		/// The XML documentation ID of the element: N:, T: (nested types with '.'), M: with the
		/// parameter types in parentheses when there are any and #ctor for constructors, P:, F:,
		/// E:; null for other kinds.
		/// </summary>
		public static string GetNameForMember(CodeElement codeElement)
		{
			switch (codeElement.Kind)
			{
				case vsCMElement.vsCMElementNamespace:
					// For example, namespace Sample.Tests gives N:Sample.Tests.
					return "N:" + codeElement.FullName;
				case vsCMElement.vsCMElementClass:
				case vsCMElement.vsCMElementInterface:
				case vsCMElement.vsCMElementStruct:
				case vsCMElement.vsCMElementEnum:
				case vsCMElement.vsCMElementDelegate:
					return "T:" + codeElement.FullName;
				case vsCMElement.vsCMElementFunction:
					return "M:" + getFunctionName((CodeFunction) codeElement);
				case vsCMElement.vsCMElementProperty:
					return "P:" + codeElement.FullName;
				case vsCMElement.vsCMElementVariable:
					return "F:" + codeElement.FullName;
				case vsCMElement.vsCMElementEvent:
					return "E:" + codeElement.FullName;
				default:
					return null;
			}
		}

		private static string getFunctionName(CodeFunction codeFunction)
		{
			string name = codeFunction.FullName;
			// For example, a constructor whose full name is Sample.Calculator.Calculator becomes
			// Sample.Calculator.#ctor.
			if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionConstructor)
				name = name.Substring(0, name.LastIndexOf('.')) + ".#ctor";
			if (codeFunction.Parameters.Count == 0)
				return name;

			ArrayList types = new ArrayList();
			foreach (CodeParameter codeParameter in codeFunction.Parameters)
				types.Add(codeParameter.Type.AsFullName.Replace('<', '{').Replace('>', '}').Replace(" ", ""));
			// The parameter type names are joined with commas, with no spaces, so types A and B
			// give name(A,B).
			return name + "(" + string.Join(",", (string[]) types.ToArray(typeof(string))) + ")";
		}

		/// <summary>The element of the solution whose documentation ID is cref; null when there is none.</summary>
		public static CodeElement FindCodeElement(DTE dte, string cref)
		{
			Solution solution = dte.Solution;
			// With no solution open there is nothing to search.
			if (solution == null)
				return null;

			CodeElementFinder finder = new CodeElementFinder(cref);
			// Once the finder holds a match, its Visit methods return false, so the walker stops
			// going deeper.
			CodeElementWalker.Walk(finder, solution);
			return finder.Found;
		}

		/// <summary>The innermost member, type or namespace at the point; null when there is none.</summary>
		public static CodeElement TryGetCodeElementAt(FileCodeModel fileCodeModel, TextPoint textPoint)
		{
			// Members come first, then types, then the namespace. On a tie in start point the kind
			// that comes earlier in this list wins, because startsAfter requires a strictly later
			// start.
			vsCMElement[] scopes = {
				vsCMElement.vsCMElementFunction, vsCMElement.vsCMElementProperty, vsCMElement.vsCMElementVariable, vsCMElement.vsCMElementEvent,
				vsCMElement.vsCMElementClass, vsCMElement.vsCMElementInterface, vsCMElement.vsCMElementStruct, vsCMElement.vsCMElementEnum, vsCMElement.vsCMElementDelegate,
				vsCMElement.vsCMElementNamespace };
			CodeElement innermost = null;
			foreach (vsCMElement scope in scopes)
			{
				CodeElement codeElement;
				try
				{
					// A COMException from this call, such as when no element of this kind holds
					// the point, just skips to the next kind.
					codeElement = fileCodeModel.CodeElementFromPoint(textPoint, scope);
				}
				catch (COMException)
				{
					continue;
				}
				// For example, a point inside method Add of class Calculator in namespace Sample
				// finds all three; Add starts last, so Add is returned.
				if (codeElement != null && (innermost == null || startsAfter(codeElement, innermost)))
					innermost = codeElement;
			}
			return innermost;
		}

		private static bool startsAfter(CodeElement codeElement, CodeElement other)
		{
			TextPoint start = codeElement.StartPoint;
			TextPoint otherStart = other.StartPoint;
			// Compares lines first and columns only on the same line; two equal starts do not
			// count as after.
			return start.Line > otherStart.Line || start.Line == otherStart.Line && start.LineCharOffset > otherStart.LineCharOffset;
		}

		private class CodeElementFinder : ICodeElementVisitor
		{
			private string cref;
			private string name;
			public CodeElement Found;

			public CodeElementFinder(string cref)
			{
				this.cref = cref;
				// Strips the two-character prefix, such as M:, and any parameter list, leaving a
				// dotted name to compare with FullName; a cref of two characters or fewer is kept
				// whole.
				name = cref.Length > 2 ? cref.Substring(2) : cref;
				if (name.IndexOf('(') != -1)
					name = name.Substring(0, name.IndexOf('('));
			}

			public bool Visit(Project project)
			{
				// After a match, later projects are not entered.
				return Found == null;
			}

			public bool Visit(ProjectItem projectItem)
			{
				// The item's whole code tree is searched here, not through the walker's visits to
				// each element.
				if (Found == null && projectItem.FileCodeModel != null)
					Found = find(projectItem.FileCodeModel.CodeElements);
				return Found == null;
			}

			private CodeElement find(CodeElements codeElements)
			{
				foreach (CodeElement codeElement in codeElements)
				{
					string fullName = codeElement.FullName;
					// typeName is everything before the last dot, so Sample.Calculator.Calculator
					// gives Sample.Calculator, and a name of Sample.Calculator.#ctor then matches
					// the constructor.
					string typeName = fullName.LastIndexOf('.') == -1 ? "" : fullName.Substring(0, fullName.LastIndexOf('.'));
					// Full names alone can't tell overloads apart, so the rebuilt ID must also
					// equal cref exactly, parameters included.
					if ((name == fullName || name == typeName + ".#ctor") && GetNameForMember(codeElement) == cref)
						return codeElement;
					// Descends only into elements whose name is a prefix of the target, such as
					// Sample for Sample.Calculator.Add; the added dot stops Sample from matching
					// SampleX.
					if (name.StartsWith(fullName + "."))
					{
						CodeElement found = find(codeElement.Children);
						if (found != null)
							return found;
					}
				}
				return null;
			}

			// The items' code is searched above, for every kind of element.
			public bool Visit(CodeNamespace codeNamespace)
			{
				return false;
			}

			public bool Visit(CodeClass codeClass)
			{
				return false;
			}

			public bool Visit(CodeInterface codeInterface)
			{
				return false;
			}

			public bool Visit(CodeFunction codeFunction)
			{
				return false;
			}

			public bool Visit(Exception e)
			{
				// Exceptions from the walk are absorbed here, and the walker does not read this
				// return value.
				return true;
			}
		}
	}
}
