using System;
using EnvDTE;

namespace TortaTec.EnvDte
{
	internal class CodeElementWalker
	{
		public static void Walk(ICodeElementVisitor visitor, Solution solution) { throw new NotImplementedException(); }
	}
}
