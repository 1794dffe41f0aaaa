using System.IO;
using EnvDTE;
using TortaTec.Xml.Documentation;
using VisualStudio.Stub;
using Xunit;

namespace TestDriven.Tests
{
	public class CodeElementUtilitiesTests
	{
		private const string Code = @"namespace Co.Ns
{
	public class C : Base
	{
		public C(int a) { }
		public int M(int a, string b, C c, System.Collections.Generic.List<int> l) { return 0; }
		public void N() { }
		public int P { get; set; }
		public int f;
		public event System.EventHandler E;
		public class Inner { }
		public struct S { }
		public enum En { A }
		public delegate void D(string s);
		public interface I { }
	}
	public class Base { }
}
// end";

		[Fact]
		public void GetNameForMemberGivesTheDocumentationIdOfEachKind()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, Code);
			FileCodeModel model = VisualStudio.Stub.CodeModel.Parse(file, null);
			string[] ids = {
				"N:Co.Ns", "N:Co.Ns", "T:Co.Ns.C", "T:Co.Ns.C", "M:Co.Ns.C.#ctor(System.Int32)",
				"M:Co.Ns.C.M(System.Int32,System.String,Co.Ns.C,System.Collections.Generic.List{System.Int32})",
				"M:Co.Ns.C.N", "P:Co.Ns.C.P", "F:Co.Ns.C.f", "E:Co.Ns.C.E", "T:Co.Ns.C.Inner", "T:Co.Ns.C.S", "F:Co.Ns.C.En.A",
				"T:Co.Ns.C.D", "T:Co.Ns.C.I", "T:Co.Ns.C", "T:Co.Ns.Base", "N:Co.Ns" };
			for (int line = 1; line <= ids.Length; line++)
			{
				CodeElement element = CodeElementUtilities.TryGetCodeElementAt(model, ComObject.Wrap<TextPoint>(new TextPointStub(file, line, 20)));
				Assert.Equal(ids[line - 1], CodeElementUtilities.GetNameForMember(element));
			}
			Assert.Null(CodeElementUtilities.TryGetCodeElementAt(model, ComObject.Wrap<TextPoint>(new TextPointStub(file, 19, 1))));
		}
	}
}
