/*
 * Maps a debugger stack frame to the assembly file and cref-style member name of the code it is
 * running. GetAssemblyFileAndCref passes the frame as a COM IUnknown pointer into a temporary
 * AppDomain based at this assembly's folder. There a new instance rebuilds the frame object, loads
 * the module with Assembly.LoadFrom, and matches the function name and argument names against
 * reflected constructors and methods. The domain is unloaded afterwards, which also unloads the
 * assembly loaded for matching. The type comes from the 'this' local for instance frames and from
 * the function name for static ones.
 */
namespace TestDriven.Services.Reflector
{
	using System;
	using System.Collections;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Policy;
	using EnvDTE;
	using TortaTec.Xml.Documentation;
	using StackFrame = EnvDTE.StackFrame;

	/// <summary>
	/// Derives from MarshalByRefObject so the instance created in the sandbox domain is called
	/// through a proxy.
	/// </summary>
	public class StackFrameUtils : MarshalByRefObject
	{
		public static void Dump(StackFrame stackFrame)
		{
			Trace.WriteLine(stackFrame.FunctionName, "FunctionName");
			Trace.WriteLine(stackFrame.Language, "Language");
			Trace.WriteLine(stackFrame.Module, "Module");
			Trace.WriteLine(stackFrame.ReturnType, "ReturnType");
			Trace.WriteLine("");

			Trace.WriteLine("Arguments");
			foreach(Expression argument in stackFrame.Arguments)
				Trace.WriteLine(argument.Name + ", " + argument.Type);

			Trace.WriteLine("");
			Trace.WriteLine("Locals");
			foreach(Expression local in stackFrame.Locals)
				Trace.WriteLine(local.Name + ", " + local.Type);
		}

		public static bool GetAssemblyFileAndCref(StackFrame stackFrame, out string assemblyFile, out string cref)
		{
			return getAssemblyFileAndCrefFromSandbox(stackFrame , out assemblyFile, out cref);
		}

		private static bool getAssemblyFileAndCrefFromSandbox(StackFrame stackFrame, out string assemblyFile, out string cref)
		{
			// The frame crosses the domain boundary as a raw interface pointer and is rewrapped as
			// an object on the other side.
			IntPtr stackFramePtr = Marshal.GetIUnknownForObject(stackFrame);

			string assemblyPath = new Uri(typeof(StackFrameUtils).Assembly.CodeBase).LocalPath;
			string assemblyDirectory = Path.GetDirectoryName(assemblyPath);

			// The sandbox gets this assembly's folder as its base directory so it can load this
			// type.
			AppDomain sandbox = AppDomain.CreateDomain("StackFrameUtils", null, assemblyDirectory, null, false);
			try
			{
				StackFrameUtils childObject = (StackFrameUtils)sandbox.CreateInstanceAndUnwrap(typeof(StackFrameUtils).Assembly.FullName, typeof(StackFrameUtils).FullName);
				return childObject.getAssemblyFileAndCref(stackFramePtr, out assemblyFile, out cref);
			}
			finally
			{
				// Unloading in finally drops the domain and everything loaded into it, even when
				// matching throws; the reference taken on the frame above is released.
				AppDomain.Unload(sandbox);
				Marshal.Release(stackFramePtr);
			}
		}

		private bool getAssemblyFileAndCref(IntPtr stackFramePtr, out string assemblyFile, out string cref)
		{
			StackFrame stackFrame = (StackFrame)Marshal.GetObjectForIUnknown(stackFramePtr);
			try
			{
				return getAssemblyFileAndCref(stackFrame, out assemblyFile, out cref);
			}
			finally
			{
				// Releases the runtime wrapper created in the sandbox for the frame.
				if(Marshal.IsComObject(stackFrame))
					Marshal.ReleaseComObject(stackFrame);
			}
		}

		private bool getAssemblyFileAndCref(StackFrame stackFrame, out string assemblyFile, out string cref)
		{
			MemberInfo member = getMember(stackFrame);
			if(member == null)
			{
				assemblyFile = null;
				cref = null;
				return false;
			}

			cref = MemberInfoUtilities.GetNameForMember(member);

			assemblyFile = member.DeclaringType.Assembly.Location;
			return true;
		}

		private MemberInfo getMember(StackFrame stackFrame)
		{
			//Find the type name from the 'this' pointer
			bool isNonStatic = false;
			string typeName = null;
			// Only instance frames have a 'this' local; its type text may carry a suffix starting
			// with ' {', which is cut off, e.g. 'Ns.Foo {Ns.Bar}' becomes 'Ns.Foo'.
			foreach(Expression local in stackFrame.Locals)
				if(local.Name == "this")
				{
					isNonStatic = true;
					typeName = local.Type;

					int index = typeName.IndexOf(" {");
					if(index != -1)
						typeName = typeName.Substring(0, index);

					break;
				}

			//Build the method path
			string functionName = stackFrame.FunctionName;
			
			// Accessor frames end in '.get' or '.set' and are rewritten to the get_ and set_ names
			// that reflection uses.
			functionName = fixPropertyName(functionName, "get");
			functionName = fixPropertyName(functionName, "set");
			
			string fullyQualifiedMethodPath;
			// For instance frames only the last segment of the function name is kept and appended
			// to the type name taken from 'this'.
			if(isNonStatic)
			{
				int p = functionName.LastIndexOf('.');
				string methodNameToAlwaysAdd = p != -1 ? functionName.Substring(p + 1) : functionName;
			
				fullyQualifiedMethodPath = typeName + "." + methodNameToAlwaysAdd;
			}
			else
			{
				fullyQualifiedMethodPath = functionName;
			}
			
			//Get the argument names
			ArrayList argNames = new ArrayList();
			// Only argument names are collected, so overloads are told apart by parameter count
			// and names, not by types.
			foreach(Expression argument in stackFrame.Arguments)
				argNames.Add(argument.Name);
			
			//Find the assembly
			Assembly assembly = getAssembly(stackFrame.Module);
			if(assembly != null)
			{
				return findMember(assembly, fullyQualifiedMethodPath, (string[])argNames.ToArray(typeof(string)), isNonStatic);
			}
			else
			{
				Debug.WriteLine("Couldn't find asssembly " + stackFrame.Module);
				return null;
			}
		}

		/// <summary>
		/// e.g. 'Ns.Foo.Count.get' becomes 'Ns.Foo.get_Count'; a name with no dot before the
		/// accessor throws.
		/// </summary>
		private static string fixPropertyName(string functionName, string getOrSet)
		{
			if(functionName.EndsWith("." + getOrSet))
			{
				functionName = functionName.Substring(0, functionName.Length - ("." + getOrSet).Length);
				int p = functionName.LastIndexOf('.');
				if(p == -1)
					throw new Exception("Expected a property name in '" + functionName + "'");

				string propertyName = functionName.Substring(p + 1);
				functionName = functionName.Substring(0, functionName.Length - propertyName.Length) + getOrSet + "_" + propertyName;
			}
			return functionName;
		}

		private static Assembly getAssembly(string location)
		{
			return Assembly.LoadFrom(location);
		}

		/// <summary>
		/// Splits the path at its last dot into type and member; when the member repeats the type's
		/// last segment, as in 'Ns.Foo.Foo', it is taken as a constructor of 'Ns.Foo', otherwise as
		/// a method. A path with no dot throws.
		/// </summary>
		private static MemberInfo findMember(Assembly assembly, string methodPath, string[] argNames, bool isInstance)
		{
			int i = methodPath.LastIndexOf('.');
			if(i == -1)
				throw new Exception("couldnt find type " + methodPath);

			string typePath = methodPath.Substring(0, i);
			string memberName = methodPath.Substring(i + 1);

			if(typePath.EndsWith("." + memberName))
			{
				typePath = typePath.Substring(0, methodPath.Length - (1 + memberName.Length));
				Type type = findType(assembly, typePath);
				if(type == null)
					throw new Exception("Couldn't find type or nested type in " + typePath + ", " + assembly.Location);

				// Constructors are searched only on the instance or the static side, as the frame
				// had 'this' or not; a match is returned, no match returns null, and a type with
				// no such constructors throws.
				BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				bindingFlags |= isInstance ? BindingFlags.Instance : BindingFlags.Static;
				ConstructorInfo[] constructorInfos = type.GetConstructors(bindingFlags);
				foreach(ConstructorInfo constructorInfo in constructorInfos)
					if(matchMethodArgs(constructorInfo, argNames))
						return constructorInfo;

				if(constructorInfos.Length == 0)
					throw new Exception("Couldn't find class constructor for type " + type);

				return null;
			}
			else
			{
				Type type = findType(assembly, typePath);
				if(type == null)
					throw new Exception("Couldn't find type or nested type in " + typePath + ", " + assembly.Location);

				// Methods declared on the type itself, of any visibility and binding, are matched
				// by name and argument names; no match throws.
				MethodInfo[] methodInfos = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
				foreach(MethodInfo methodInfo in methodInfos)
					if(methodInfo.Name == memberName && matchMethodArgs(methodInfo, argNames))
						return methodInfo;

				throw new Exception("Couldn't find method " + memberName + " in " + type);
			}
		}

		/// <summary>
		/// Matches when the count and every parameter name equal the debugger's argument names, in
		/// order.
		/// </summary>
		private static bool matchMethodArgs(MethodBase method, string[] argNames)
		{
			ParameterInfo[] parameters = method.GetParameters();
			if(parameters.Length != argNames.Length)
				return false;

			for(int i = 0; i < parameters.Length; i++)
			{
				string argName = argNames[i];
				if(parameters[i].Name != argName)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Retries with the last remaining dot turned into '+', the reflection form for nested
		/// types, until a type is found or no dots remain; e.g. 'Ns.Outer.Inner', then
		/// 'Ns.Outer+Inner', then 'Ns+Outer+Inner'.
		/// </summary>
		private static Type findType(Assembly assembly, string typePath)
		{
			while(true)
			{
				Type type = assembly.GetType(typePath);
				if(type != null)
					return type;

				int index = typePath.LastIndexOf('.');
				if(index == -1)
					return null;

				typePath = typePath.Substring(0, index) + '+' + typePath.Substring(index + 1);
			}
		}
	}
}
