/*
 * Implements a command that moves the editor to the test for a code element. The target comes from
 * a cref passed in VariantIn. Failing that, it comes from the element at the top of the active
 * document's selection: a <test cref="..."/> in that element's doc comment wins, and otherwise
 * each naming convention rewrites the element's cref-style name into a candidate test name, tried
 * in list order. The found element's file is opened in code view, and the caret is moved to its
 * navigation point and centered.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using EnvDTE;
using TortaTec.Xml.Documentation;

namespace TestDriven.Services.Commands
{
	public class GoToTestCommandTarget : Component, IDTCommandTarget
	{
		public void Exec(
			string CmdName, 
			vsCommandExecOption ExecuteOption, 
			ref object VariantIn, 
			ref object VariantOut, 
			ref bool handled)
		{
			// handled is set first, so a later failure is raised as an exception on a command
			// already marked handled.
			handled = true;

			DTE dte = (DTE) base.GetService(typeof(DTE));

			CodeElement codeElement = null;
			string cref = VariantIn as string;
			// An explicit cref that cannot be resolved throws at once instead of falling back to
			// the active element.
			if (cref != null && cref.Length > 0)
			{
				codeElement = CodeElementUtilities.FindCodeElement(
					dte, 
					cref);
				if (codeElement == null)
				{
					string msg = string.Format(
						"Couldn't find cref '{0}' in Solution.",
						cref);
					throw new ApplicationException(msg);
				}
			}

			if (codeElement == null)
			{
				CodeElement activeCodeElement = findActiveCodeElement(dte);

				if (activeCodeElement != null)
					codeElement = findTestCodeElement(dte, activeCodeElement, namingConventions);
			}

			if (codeElement == null)
				throw new ApplicationException("Couldn't find test.");

			// Navigate to code element
			ProjectItem projItem = codeElement.ProjectItem;
			// The item is opened in code view before its Document is cast to TextDocument.
			projItem.Open(
				EnvDTE.Constants.vsViewKindCode);
			TextDocument textDocument = (TextDocument) 
				projItem.Document.Object("TextDocument");
			TextPoint textPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartNavigate);
			textDocument.Selection.MoveToPoint(textPoint, false);
			// Missing.Value fills the optional COM argument.
			textPoint.TryToShow(vsPaneShowHow.vsPaneShowCentered, System.Reflection.Missing.Value);
		}

		private static CodeElement findTestCodeElement(
			DTE dte, 
			CodeElement codeElement, 
			NamingConvention[] namingConventions)
		{
			// A doc-comment cref takes precedence. If it is present but cannot be resolved, the
			// result is null and the naming conventions are not tried.
			string cref = findDocCommentTestCref(codeElement);
			if (cref != null)
				return CodeElementUtilities.FindCodeElement(dte, cref);

			string name = CodeElementUtilities.GetNameForMember(codeElement);
			foreach(NamingConvention namingConvention in namingConventions)
			{
				string replace = Regex.Replace(
					name, 
					namingConvention.Pattern, 
					namingConvention.Replacement);
				// Regex.Replace returns its input unchanged when the pattern does not match, so an
				// unchanged name means this convention does not apply.
				if (replace == name)
					continue;
				
				CodeElement element = CodeElementUtilities.FindCodeElement(
					dte, 
					replace);
				if (element != null)
					return element;
				
				Trace.WriteLine(string.Format("No CodeElement at cref '{0}'", replace));
			}
			
			return null;
		}

		/// <summary>
		/// Returns null at the first missing link, for example a non-text document, a file outside
		/// any project, a project item without a code model, or an unreadable selection.
		/// </summary>
		private static CodeElement findActiveCodeElement(DTE dte)
		{
			Document document = dte.ActiveDocument;
			if (document == null)
				return null;

			TextDocument textDocument = (TextDocument) document.Object("TextDocument");
			if (textDocument == null)
				return null;

			ProjectItem projItem = document.ProjectItem;
			if (projItem == null)
				return null;

			FileCodeModel fileCodeModel = projItem.FileCodeModel;
			if (fileCodeModel == null)
				return null;

			TextPoint textPoint = getTopPoint(textDocument);
			if (textPoint == null)
				return null;

			CodeElement codeElement = CodeElementUtilities.TryGetCodeElementAt(
				fileCodeModel,
				textPoint);
			if (codeElement == null)
				return null;

			return codeElement;
		}

		private static string findDocCommentTestCref(CodeElement codeElement)
		{
			string docComment = findDocComment(codeElement);
			if (docComment == null)
				return null;

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(docComment);
			// The doc comment is loaded as XML, and a <test> child of a <doc> root is looked for.
			// Malformed comment XML makes LoadXml throw, and that exception is not caught here.
			XmlElement testElement = (XmlElement) doc.SelectSingleNode("doc/test");
			if (testElement == null)
				return null;

			XmlAttribute crefAttribute = testElement.Attributes["cref"];
			if (crefAttribute == null)
				return null;

			return crefAttribute.Value;
		}

		/// <summary>
		/// Tries each code model interface in turn and returns the DocComment of the first one the
		/// element implements. For any other kind of element it returns null.
		/// </summary>
		private static string findDocComment(CodeElement codeElement)
		{
			CodeType codeType = codeElement as CodeType;
			if (codeType != null)
				return codeType.DocComment;

			CodeDelegate del = codeElement as CodeDelegate;
			if (del != null)
				return del.DocComment;

			CodeEnum codeEnum = codeElement as CodeEnum;
			if (codeEnum != null)
				return codeEnum.DocComment;

			CodeFunction codeFunc = codeElement as CodeFunction;
			if (codeFunc != null)
				return codeFunc.DocComment;

			CodeInterface codeInterface = codeElement as CodeInterface;
			if (codeInterface != null)
				return codeInterface.DocComment;

			CodeProperty codeProp = codeElement as CodeProperty;
			if (codeProp != null)
				return codeProp.DocComment;

			CodeStruct codeStruct = codeElement as CodeStruct;
			if (codeStruct != null)
				return codeStruct.DocComment;

			CodeVariable codeVar = codeElement as CodeVariable;
			if (codeVar != null)
				return codeVar.DocComment;

			return null;
		}

		/// <summary>
		/// Reading Selection.TopPoint can throw COMException, which is mapped to null.
		/// </summary>
		private static TextPoint getTopPoint(TextDocument textDocument)
		{
			try
			{
				return textDocument.Selection.TopPoint;
			}
			catch(COMException)
			{
				return null;
			}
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
		/// Pairs a regex pattern with a Regex.Replace replacement that turns a cref-style name into
		/// a candidate test name.
		/// </summary>
		class NamingConvention
		{
			private string pattern;
			private string replacement;

			public NamingConvention(string pattern, string replacement)
			{
				this.pattern = pattern;
				this.replacement = replacement;
			}

			public string Pattern
			{
				get { return pattern; }
			}

			public string Replacement
			{
				get { return replacement; }
			}
		}

		private NamingConvention[] namingConventions;

		/// <summary>
		/// List order is the search order: the "Tests" suffix, then "Fixture", then "TestFixture",
		/// with the method-level target tried before the type-level one. For
		/// "M:Lib.Core.Parser.Parse(System.String)", the first pattern backtracks to namespace
		/// "Lib.Core", class "Parser", method "Parse" and parameters "(System.String)". That yields
		/// "M:Lib.Core.Tests.ParserTests.Parse", so the parameters are dropped. The last three
		/// patterns need at least six dot-separated segments. "M:A.B.C.D.E.F()" becomes
		/// "M:A.B.Testing.C.D.ETestFixture.TestF", but the earlier generic patterns also match such
		/// names and are tried first.
		/// </summary>
		public GoToTestCommandTarget()
		{
			ArrayList list = new ArrayList();
			list.Add(new NamingConvention(
				"^M:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"M:${namespace}.Tests.${class}Tests.${method}"));
			list.Add(new NamingConvention(
				"^T:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)$",
				"T:${namespace}.Tests.${class}Tests"));
			list.Add(new NamingConvention(
				"^M:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"T:${namespace}.Tests.${class}Tests.${method}"));
			list.Add(new NamingConvention(
				"^M:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"T:${namespace}.Tests.${class}Tests"));
			list.Add(new NamingConvention(
				"^M:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"M:${namespace}.Tests.${class}Fixture.${method}"));
			list.Add(new NamingConvention(
				"^T:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)$",
				"T:${namespace}.Tests.${class}Fixture"));
			list.Add(new NamingConvention(
				"^M:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"T:${namespace}.Tests.${class}Fixture.${method}"));
			list.Add(new NamingConvention(
				"^M:(?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"T:${namespace}.Tests.${class}Fixture"));
			list.Add(new NamingConvention(
				"^M:(?<company>[^.()~]+)[.](?<app>[^.()~]+)[.](?<layer>[^.()~]+)[.](?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"M:${company}.${app}.Testing.${layer}.${namespace}.${class}TestFixture.Test${method}"));
			list.Add(new NamingConvention(
				"^T:(?<company>[^.()~]+)[.](?<app>[^.()~]+)[.](?<layer>[^.()~]+)[.](?<namespace>[^()~]*)[.](?<class>[^.()~]+)$",
				"T:${company}.${app}.Testing.${layer}.${namespace}.${class}TestFixture"));
			list.Add(new NamingConvention(
				"^M:(?<company>[^.()~]+)[.](?<app>[^.()~]+)[.](?<layer>[^.()~]+)[.](?<namespace>[^()~]*)[.](?<class>[^.()~]+)[.](?<method>[^()~]+)(?<parameters>.*)$",
				"T:${company}.${app}.Testing.${layer}.${namespace}.${class}TestFixture"));
			this.namingConventions = (NamingConvention[]) list.ToArray(typeof(NamingConvention));
		}
	}
}
