// Part of the Visual Studio stand-in: the code model of a C# file, parsed from the real source.
using System;
using EnvDTE;

namespace VisualStudio.Stub
{
	public static class CodeModel
	{
		/// <summary>The FileCodeModel of a C# file of the given project item.</summary>
		public static FileCodeModel Parse(string file, ProjectItem projectItem) { throw new NotImplementedException(); }
	}

	[Com(typeof(TextPoint), typeof(EditPoint), typeof(VirtualPoint))]
	public class TextPointStub
	{
		public TextPointStub(string file, int line, int lineCharOffset) { throw new NotImplementedException(); }
		public string File { get { throw new NotImplementedException(); } }
		public int Line { get { throw new NotImplementedException(); } }
		public int LineCharOffset { get { throw new NotImplementedException(); } }
		/// <summary>Raised by TryToShow: file and line.</summary>
		public static event Action<string, int> Shown;
	}
}
