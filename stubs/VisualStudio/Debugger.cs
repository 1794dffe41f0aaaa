// Part of the Visual Studio stand-in: Visual Studio itself can't run here. The debugger, as far as
// its current stack frame (set when the host shows the Call Stack). The frame and its expressions
// implement their interfaces themselves, without a ComObject: the add-in hands the frame to another
// AppDomain as a raw interface pointer, and a proxy used there crashes Mono's collector.
using System.Collections;
using System.Linq;
using EnvDTE;

namespace VisualStudio.Stub
{
	[Com(typeof(Debugger))]
	public class DebuggerStub
	{
		public StackFrame CurrentStackFrame { get; set; }
	}

	public class StackFrameStub : StackFrame
	{
		private readonly string module, functionName;
		private readonly Expressions arguments, locals;

		internal StackFrameStub(string module, string functionName, string thisType, string[] argumentNames)
		{
			this.module = module;
			this.functionName = functionName;
			arguments = new ExpressionsStub(argumentNames.Select(name => new ExpressionStub(name, "", "")).ToArray());
			locals = new ExpressionsStub(thisType == null ? new ExpressionStub[0] : new[] { new ExpressionStub("this", thisType, "{" + thisType + "}") });
		}

		/// <summary>"Namespace.Type.Method".</summary>
		public string FunctionName { get { return functionName; } }
		/// <summary>The module's path.</summary>
		public string Module { get { return module; } }
		public string Language { get { return "C#"; } }
		public string ReturnType { get { return ""; } }
		public Expressions Arguments { get { return arguments; } }
		/// <summary>A "this" local of the frame's type for an instance frame.</summary>
		public Expressions Locals { get { return locals; } }
		public StackFrames Collection { get { return null; } }
		public DTE DTE { get { return null; } }
		public Thread Parent { get { return null; } }
	}

	public class ExpressionsStub : Expressions
	{
		private readonly ExpressionStub[] expressions;

		internal ExpressionsStub(ExpressionStub[] expressions)
		{
			this.expressions = expressions;
		}

		public int Count { get { return expressions.Length; } }
		public Expression Item(object index) { return expressions[(int) index - 1]; }
		public IEnumerator GetEnumerator() { return expressions.GetEnumerator(); }
		public DTE DTE { get { return null; } }
		public Debugger Parent { get { return null; } }
	}

	public class ExpressionStub : Expression
	{
		internal ExpressionStub(string name, string type, string value)
		{
			Name = name;
			Type = type;
			Value = value;
		}

		public string Name { get; private set; }
		public string Type { get; private set; }
		public string Value { get; set; }
		public bool IsValidValue { get { return true; } }
		public Expressions Collection { get { return null; } }
		public Expressions DataMembers { get { return null; } }
		public DTE DTE { get { return null; } }
		public Debugger Parent { get { return null; } }
	}
}
