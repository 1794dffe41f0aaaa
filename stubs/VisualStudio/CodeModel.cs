// Part of the Visual Studio stand-in: the code model of a C# file, parsed from the real source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace VisualStudio.Stub
{
	/// <summary>
	/// Gives an EnvDTE FileCodeModel for a C# file by parsing the file from disk with Roslyn
	/// instead of reading the editor buffer, so unsaved edits are not seen, unlike Visual Studio.
	/// Parsing builds the element tree once and maps syntax nodes to elements for
	/// CodeElementFromPoint. Type names and base classes are resolved lazily by a compilation of
	/// the .cs files under the solution folder.
	/// </summary>
	public static class CodeModel
	{
		/// <summary>The FileCodeModel of a C# file of the given project item.</summary>
		public static FileCodeModel Parse(string file, ProjectItem projectItem)
		{
			return ComObject.Wrap<FileCodeModel>(new FileCodeModelStub(file, projectItem));
		}
	}

	[Com(typeof(FileCodeModel))]
	public class FileCodeModelStub
	{
		private static readonly SymbolDisplayFormat fullNameFormat = new SymbolDisplayFormat(
			typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
			genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters);
		private static readonly SymbolDisplayFormat classNameFormat = new SymbolDisplayFormat(
			typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces);

		internal readonly string File;
		internal readonly ProjectItem ProjectItem;
		internal readonly SyntaxTree Tree;
		private readonly Dictionary<SyntaxNode, CodeElementStub> elements = new Dictionary<SyntaxNode, CodeElementStub>();
		private readonly CodeElementsStub codeElements;
		private SemanticModel semanticModel;

		public FileCodeModelStub(string file, ProjectItem projectItem)
		{
			File = file;
			ProjectItem = projectItem;
			Tree = CSharpSyntaxTree.ParseText(System.IO.File.ReadAllText(file), path: file);
			codeElements = new CodeElementsStub(children(Tree.GetRoot(), null), this);
		}

		public ProjectItem Parent { get { return ProjectItem; } }
		public CodeElementsStub CodeElements { get { return codeElements; } }

		/// <summary>The innermost element of the kind at the point; COMException when there is none.</summary>
		public CodeElementStub CodeElementFromPoint(TextPoint point, vsCMElement scope)
		{
			var lines = Tree.GetText().Lines;
			var line = lines[Math.Min(Math.Max(point.Line, 1), lines.Count) - 1];
			int position = Math.Min(line.Start + Math.Max(point.LineCharOffset - 1, 0), line.End);
			foreach (SyntaxNode node in Tree.GetRoot().FindToken(position).Parent.AncestorsAndSelf())
			{
				CodeElementStub element;
				if (elements.TryGetValue(node, out element) && element.Kind == scope)
					return element;
			}
			throw new COMException("No " + scope + " at " + File + "(" + point.Line + ")", unchecked((int) 0x80004005));
		}

		internal TextPointStub PointAt(int position)
		{
			var at = Tree.GetLineSpan(new Microsoft.CodeAnalysis.Text.TextSpan(position, 0)).StartLinePosition;
			return new TextPointStub(File, at.Line + 1, at.Character + 1);
		}

		/// <summary>The full name of a type as the compilation of the solution's .cs files sees it, else as written.</summary>
		internal string FullNameOf(TypeSyntax type)
		{
			ITypeSymbol symbol = Semantic.GetTypeInfo(type).Type;
			return symbol == null || symbol.TypeKind == TypeKind.Error ? type.ToString() : symbol.ToDisplayString(fullNameFormat);
		}

		/// <summary>The base class of a class declaration: a CodeClass of the solution, else a plain element.</summary>
		internal object BaseOf(SyntaxNode declaration)
		{
			INamedTypeSymbol type = Semantic.GetDeclaredSymbol(declaration) as INamedTypeSymbol;
			if (type == null || type.BaseType == null)
				return null;
			string fullName = type.BaseType.ToDisplayString(classNameFormat);
			object found = type.BaseType.Locations.Any(l => l.IsInSource) ? findClass(fullName) : null;
			return found ?? new ExternalCodeElement(type.BaseType.Name, fullName);
		}

		private SemanticModel Semantic
		{
			get
			{
				if (semanticModel == null)
				{
					List<SyntaxTree> trees = new List<SyntaxTree> { Tree };
					string solutionFile = solution() == null ? null : solution().FullName;
					string folder = Path.GetDirectoryName(string.IsNullOrEmpty(solutionFile) ? File : solutionFile);
					foreach (string file in Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories))
					{
						string[] parts = file.Substring(folder.Length).Split(Path.DirectorySeparatorChar);
						if (!parts.Contains("obj") && !parts.Contains("bin") && Path.GetFullPath(file) != Path.GetFullPath(File))
							trees.Add(CSharpSyntaxTree.ParseText(System.IO.File.ReadAllText(file), path: file));
					}
					// The compilation references only the core library that holds System.Object,
					// so AsFullName falls back to the written text for types from any other
					// assembly; Visual Studio resolves these through the project's references.
					var compilation = CSharpCompilation.Create("CodeModel", trees,
						new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) });
					semanticModel = compilation.GetSemanticModel(Tree);
				}
				return semanticModel;
			}
		}

		private Solution solution()
		{
			return ProjectItem == null ? null : ProjectItem.ContainingProject.DTE.Solution;
		}

		private object findClass(string fullName)
		{
			if (solution() == null)
				return findClass(ComObject.Wrap<CodeElements>(codeElements), fullName);
			foreach (Project project in solution().Projects)
			{
				object found = findClass(project.ProjectItems, fullName);
				if (found != null)
					return found;
			}
			return null;
		}

		private static object findClass(ProjectItems items, string fullName)
		{
			if (items == null)
				return null;
			foreach (ProjectItem item in items)
			{
				object found = item.SubProject != null ? findClass(item.SubProject.ProjectItems, fullName) : null;
				FileCodeModel model = found == null ? item.FileCodeModel : null;
				found = found ?? (model != null ? findClass(model.CodeElements, fullName) : null) ?? findClass(item.ProjectItems, fullName);
				if (found != null)
					return found;
			}
			return null;
		}

		private static object findClass(CodeElements elements, string fullName)
		{
			foreach (CodeElement element in elements)
			{
				if (element.Kind == vsCMElement.vsCMElementClass && element.FullName == fullName)
					return element;
				object found = fullName.StartsWith(element.FullName + ".") ? findClass(element.Children, fullName) : null;
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Destructors, operators, conversion operators and indexers get no element here, so they
		/// are missing from Children and from CodeElementFromPoint, unlike Visual Studio, which
		/// lists them as functions or properties.
		/// </summary>
		private List<object> children(SyntaxNode node, CodeElementStub parent)
		{
			List<object> list = new List<object>();
			foreach (SyntaxNode child in node.ChildNodes())
			{
				CodeElementStub element = null;
				if (child is BaseNamespaceDeclarationSyntax)
					element = add(child, child, vsCMElement.vsCMElementNamespace, ((BaseNamespaceDeclarationSyntax) child).Name.ToString(), ((BaseNamespaceDeclarationSyntax) child).Name.SpanStart, parent);
				else if (child is BaseTypeDeclarationSyntax)
				{
					SyntaxToken name = ((BaseTypeDeclarationSyntax) child).Identifier;
					vsCMElement kind = child is InterfaceDeclarationSyntax ? vsCMElement.vsCMElementInterface
						: child is StructDeclarationSyntax ? vsCMElement.vsCMElementStruct
						: child is EnumDeclarationSyntax ? vsCMElement.vsCMElementEnum : vsCMElement.vsCMElementClass;
					element = add(child, child, kind, name.Text, name.SpanStart, parent);
				}
				else if (child is DelegateDeclarationSyntax)
				{
					DelegateDeclarationSyntax d = (DelegateDeclarationSyntax) child;
					element = add(d, d, vsCMElement.vsCMElementDelegate, d.Identifier.Text, d.Identifier.SpanStart, parent, d.ReturnType, d.ParameterList);
				}
				else if (child is MethodDeclarationSyntax)
				{
					MethodDeclarationSyntax m = (MethodDeclarationSyntax) child;
					element = add(m, m, vsCMElement.vsCMElementFunction, m.Identifier.Text, m.Identifier.SpanStart, parent, m.ReturnType, m.ParameterList);
				}
				else if (child is ConstructorDeclarationSyntax)
				{
					ConstructorDeclarationSyntax c = (ConstructorDeclarationSyntax) child;
					element = add(c, c, vsCMElement.vsCMElementFunction, c.Identifier.Text, c.Identifier.SpanStart, parent, null, c.ParameterList);
				}
				else if (child is PropertyDeclarationSyntax)
				{
					PropertyDeclarationSyntax p = (PropertyDeclarationSyntax) child;
					element = add(p, p, vsCMElement.vsCMElementProperty, p.Identifier.Text, p.Identifier.SpanStart, parent, p.Type);
				}
				else if (child is EventDeclarationSyntax)
				{
					EventDeclarationSyntax e = (EventDeclarationSyntax) child;
					element = add(e, e, vsCMElement.vsCMElementEvent, e.Identifier.Text, e.Identifier.SpanStart, parent, e.Type);
				}
				else if (child is EnumMemberDeclarationSyntax)
				{
					EnumMemberDeclarationSyntax v = (EnumMemberDeclarationSyntax) child;
					element = add(v, v, vsCMElement.vsCMElementVariable, v.Identifier.Text, v.Identifier.SpanStart, parent);
				}
				else if (child is BaseFieldDeclarationSyntax)
				{
					BaseFieldDeclarationSyntax f = (BaseFieldDeclarationSyntax) child;
					vsCMElement kind = f is EventFieldDeclarationSyntax ? vsCMElement.vsCMElementEvent : vsCMElement.vsCMElementVariable;
					foreach (VariableDeclaratorSyntax v in f.Declaration.Variables)
					{
						list.Add(add(v, f, kind, v.Identifier.Text, v.Identifier.SpanStart, parent, f.Declaration.Type));
						if (!elements.ContainsKey(f))
							elements[f] = elements[v];
					}
				}
				if (element != null)
				{
					list.Add(element);
					if (child is BaseNamespaceDeclarationSyntax || child is BaseTypeDeclarationSyntax)
						element.Children.Items.AddRange(children(child, element));
				}
			}
			return list;
		}

		private CodeElementStub add(SyntaxNode key, SyntaxNode node, vsCMElement kind, string name, int nameStart, CodeElementStub parent, TypeSyntax type = null, BaseParameterListSyntax parameters = null)
		{
			CodeElementStub element;
			switch (kind)
			{
				case vsCMElement.vsCMElementNamespace: element = new CodeNamespaceStub(); break;
				case vsCMElement.vsCMElementClass: element = new CodeClassStub(); break;
				case vsCMElement.vsCMElementInterface: element = new CodeInterfaceStub(); break;
				case vsCMElement.vsCMElementStruct: element = new CodeStructStub(); break;
				case vsCMElement.vsCMElementEnum: element = new CodeEnumStub(); break;
				case vsCMElement.vsCMElementDelegate: element = new CodeDelegateStub(); break;
				case vsCMElement.vsCMElementFunction: element = new CodeFunctionStub(); break;
				case vsCMElement.vsCMElementProperty: element = new CodePropertyStub(); break;
				case vsCMElement.vsCMElementEvent: element = new CodeEventStub(); break;
				default: element = new CodeVariableStub(); break;
			}
			element.Init(this, parent, node, kind, name, nameStart, type, parameters);
			elements[key] = element;
			return element;
		}
	}

	/// <summary>A code element; the subclasses say which EnvDTE interfaces it offers.</summary>
	[Com(typeof(CodeElement))]
	public class CodeElementStub
	{
		private FileCodeModelStub model;
		private CodeElementStub parent;
		private SyntaxNode node;
		private int nameStart;
		private TypeSyntax type;
		private BaseParameterListSyntax parameters;
		private CodeElementsStub attributes;
		private CodeElementsStub parameterElements;
		private CodeElementsStub bases;

		internal void Init(FileCodeModelStub model, CodeElementStub parent, SyntaxNode node, vsCMElement kind, string name, int nameStart, TypeSyntax type, BaseParameterListSyntax parameters)
		{
			this.model = model;
			this.parent = parent;
			this.node = node;
			this.nameStart = nameStart;
			this.type = type;
			this.parameters = parameters;
			Kind = kind;
			Name = name;
			Children = new CodeElementsStub(new List<object>(), this);
		}

		public vsCMElement Kind { get; private set; }
		public string Name { get; private set; }
		public string FullName { get { return parent == null || Kind == vsCMElement.vsCMElementAttribute || Kind == vsCMElement.vsCMElementParameter ? Name : parent.FullName + "." + Name; } }
		public ProjectItem ProjectItem { get { return model.ProjectItem; } }
		public object Parent { get { return (object) parent ?? model; } }
		public CodeElementsStub Children { get; private set; }
		public CodeElementsStub Members { get { return Children; } }
		public TextPointStub StartPoint { get { return model.PointAt(node.SpanStart); } }
		public TextPointStub EndPoint { get { return model.PointAt(node.Span.End); } }

		public TextPointStub GetStartPoint(vsCMPart part)
		{
			return part == vsCMPart.vsCMPartName || part == vsCMPart.vsCMPartNavigate ? model.PointAt(nameStart) : StartPoint;
		}

		/// <summary>
		/// The part is ignored and the end of the whole declaration is returned, unlike Visual
		/// Studio, where vsCMPartName gives the end of the name.
		/// </summary>
		public TextPointStub GetEndPoint(vsCMPart part)
		{
			return EndPoint;
		}

		public vsCMFunction FunctionKind
		{
			get { return node is ConstructorDeclarationSyntax ? vsCMFunction.vsCMFunctionConstructor : vsCMFunction.vsCMFunctionFunction; }
		}

		public CodeTypeRefStub Type { get { return type == null ? null : new CodeTypeRefStub(model, type); } }

		public CodeElementsStub Parameters
		{
			get
			{
				if (parameterElements == null)
				{
					List<object> list = new List<object>();
					if (parameters != null)
						foreach (ParameterSyntax p in parameters.Parameters)
						{
							CodeParameterStub parameter = new CodeParameterStub();
							parameter.Init(model, this, p, vsCMElement.vsCMElementParameter, p.Identifier.Text, p.Identifier.SpanStart, p.Type, null);
							list.Add(parameter);
						}
					parameterElements = new CodeElementsStub(list, this);
				}
				return parameterElements;
			}
		}

		public CodeElementsStub Attributes
		{
			get
			{
				if (attributes == null)
				{
					List<object> list = new List<object>();
					MemberDeclarationSyntax member = node as MemberDeclarationSyntax;
					if (member != null)
						foreach (AttributeSyntax a in member.AttributeLists.SelectMany(l => l.Attributes))
						{
							CodeAttributeStub attribute = new CodeAttributeStub();
							attribute.Init(model, this, a, vsCMElement.vsCMElementAttribute, a.Name.ToString(), a.Name.SpanStart, null, null);
							attribute.Value = a.ArgumentList == null ? "" : a.ArgumentList.Arguments.ToString();
							list.Add(attribute);
						}
					attributes = new CodeElementsStub(list, this);
				}
				return attributes;
			}
		}

		/// <summary>The base class (classes only).</summary>
		public CodeElementsStub Bases
		{
			get
			{
				if (bases == null)
				{
					// Only classes get a base here, so an interface's Bases is empty, unlike
					// Visual Studio, which lists the interfaces it extends.
					object found = Kind == vsCMElement.vsCMElementClass ? model.BaseOf(node) : null;
					bases = new CodeElementsStub(found == null ? new List<object>() : new List<object> { found }, this);
				}
				return bases;
			}
		}

		/// <summary>The /// lines without the slashes, wrapped in doc (an empty doc when there are none).</summary>
		public string DocComment
		{
			get
			{
				string[] lines = node.GetLeadingTrivia()
					.Where(t => t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia))
					.SelectMany(t => t.ToFullString().Split('\n'))
					.Select(l => l.Trim())
					.Where(l => l.StartsWith("///"))
					.Select(l => l.Substring(3).Trim())
					.ToArray();
				return "<doc>\r\n" + string.Concat(lines.Select(l => l + "\r\n")) + "</doc>";
			}
		}
	}

	[Com(typeof(CodeNamespace), typeof(CodeElement))]
	public class CodeNamespaceStub : CodeElementStub { }

	[Com(typeof(CodeClass), typeof(CodeType), typeof(CodeElement))]
	public class CodeClassStub : CodeElementStub { }

	[Com(typeof(CodeInterface), typeof(CodeType), typeof(CodeElement))]
	public class CodeInterfaceStub : CodeElementStub { }

	[Com(typeof(CodeStruct), typeof(CodeType), typeof(CodeElement))]
	public class CodeStructStub : CodeElementStub { }

	[Com(typeof(CodeEnum), typeof(CodeType), typeof(CodeElement))]
	public class CodeEnumStub : CodeElementStub { }

	[Com(typeof(CodeDelegate), typeof(CodeType), typeof(CodeElement))]
	public class CodeDelegateStub : CodeElementStub { }

	[Com(typeof(CodeFunction), typeof(CodeElement))]
	public class CodeFunctionStub : CodeElementStub { }

	[Com(typeof(CodeProperty), typeof(CodeElement))]
	public class CodePropertyStub : CodeElementStub { }

	[Com(typeof(CodeVariable), typeof(CodeElement))]
	public class CodeVariableStub : CodeElementStub { }

	[Com(typeof(EnvDTE80.CodeEvent), typeof(CodeElement))]
	public class CodeEventStub : CodeElementStub { }

	[Com(typeof(CodeParameter), typeof(CodeElement))]
	public class CodeParameterStub : CodeElementStub { }

	[Com(typeof(CodeAttribute), typeof(CodeElement))]
	public class CodeAttributeStub : CodeElementStub
	{
		public string Value { get; internal set; }
	}

	/// <summary>A base class from outside the solution.</summary>
	[Com(typeof(CodeElement))]
	public class ExternalCodeElement
	{
		public ExternalCodeElement(string name, string fullName)
		{
			Name = name;
			FullName = fullName;
		}

		public string Name { get; private set; }
		public string FullName { get; private set; }
		public vsCMElement Kind { get { return vsCMElement.vsCMElementClass; } }
		public vsCMInfoLocation InfoLocation { get { return vsCMInfoLocation.vsCMInfoLocationExternal; } }
	}

	[Com(typeof(CodeTypeRef))]
	public class CodeTypeRefStub
	{
		private readonly FileCodeModelStub model;
		private readonly TypeSyntax type;

		internal CodeTypeRefStub(FileCodeModelStub model, TypeSyntax type)
		{
			this.model = model;
			this.type = type;
		}

		public string AsString { get { return type.ToString(); } }
		public string AsFullName { get { return model.FullNameOf(type); } }
	}

	[Com(typeof(CodeElements))]
	public class CodeElementsStub
	{
		internal readonly List<object> Items;

		public CodeElementsStub(List<object> items, object parent)
		{
			Items = items;
			Parent = parent;
		}

		public object Parent { get; private set; }
		public int Count { get { return Items.Count; } }

		/// <summary>By 1-based index or by name.</summary>
		public object Item(object index)
		{
			object found = index is int ? Items.ElementAtOrDefault((int) index - 1) : Items.FirstOrDefault(i => ComObject.Wrap<CodeElement>(i).Name == (string) index);
			if (found == null)
				throw new ArgumentException("No code element " + index);
			return found;
		}

		public IEnumerator GetEnumerator()
		{
			return Items.Select(ComObject.Wrap).ToList().GetEnumerator();
		}
	}

	[Com(typeof(TextPoint), typeof(EditPoint), typeof(VirtualPoint))]
	public class TextPointStub
	{
		public TextPointStub(string file, int line, int lineCharOffset)
		{
			File = file;
			Line = line;
			LineCharOffset = lineCharOffset;
		}

		public string File { get; private set; }
		public int Line { get; private set; }
		public int LineCharOffset { get; private set; }

		/// <summary>Raised by TryToShow: file and line.</summary>
		public static event Action<string, int> Shown;

		/// <summary>
		/// Nothing is opened and how and pointOrCount are ignored: the stub only raises Shown and
		/// returns true, unlike Visual Studio, which shows the point in an editor window.
		/// </summary>
		public bool TryToShow(vsPaneShowHow how, object pointOrCount = null)
		{
			Shown?.Invoke(File, Line);
			return true;
		}
	}
}
