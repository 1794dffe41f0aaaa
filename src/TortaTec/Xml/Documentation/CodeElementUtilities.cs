using System;
using EnvDTE;

namespace TortaTec.Xml.Documentation
{
	public class CodeElementUtilities
	{
		public static string GetNameForMember(CodeElement codeElement) { throw new NotImplementedException(); }
		public static CodeElement FindCodeElement(DTE dte, string cref) { throw new NotImplementedException(); }
		public static CodeElement TryGetCodeElementAt(FileCodeModel fileCodeModel, TextPoint textPoint) { throw new NotImplementedException(); }
	}
}
