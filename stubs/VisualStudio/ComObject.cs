// Part of the Visual Studio stand-in: Visual Studio itself can't run here. A ComObject turns a small
// plain class into an object of the EnvDTE interfaces that the class names in its [Com] attribute:
// each interface call goes to the plain member of the same name and parameter count.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio.Stub
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ComAttribute : Attribute
	{
		public readonly Type[] Types;

		public ComAttribute(params Type[] types)
		{
			Types = types;
		}
	}

	public class ComObject : RealProxy, IRemotingTypeInfo
	{
		private static readonly ConditionalWeakTable<object, object> proxies = new ConditionalWeakTable<object, object>();
		private readonly object target;
		private readonly Type[] types;

		private ComObject(object target, Type[] types) : base(types[0])
		{
			this.target = target;
			this.types = types;
		}

		/// <summary>The one proxy of a plain object (null stays null, proxies stay as they are).</summary>
		public static object Wrap(object target)
		{
			if (target == null || RemotingServices.IsTransparentProxy(target))
				return target;
			ComAttribute com = (ComAttribute) Attribute.GetCustomAttribute(target.GetType(), typeof(ComAttribute), true);
			if (com == null)
				return target;
			return proxies.GetValue(target, t => new ComObject(t, com.Types).GetTransparentProxy());
		}

		public static T Wrap<T>(object target)
		{
			return (T) Wrap(target);
		}

		/// <summary>The plain object behind a proxy (anything else stays as it is).</summary>
		public static object Unwrap(object proxy)
		{
			ComObject com = proxy != null && RemotingServices.IsTransparentProxy(proxy) ? RemotingServices.GetRealProxy(proxy) as ComObject : null;
			return com == null ? proxy : com.target;
		}

		public static T Unwrap<T>(object proxy)
		{
			return (T) Unwrap(proxy);
		}

		public string TypeName
		{
			get { return types[0].FullName; }
			set { }
		}

		public bool CanCastTo(Type fromType, object o)
		{
			return fromType == typeof(object) || types.Any(t => fromType.IsAssignableFrom(t)) || fromType.IsInstanceOfType(target);
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage) msg;
			object[] args = call.Args;
			try
			{
				MethodInfo method = find(call.MethodName, args.Length);
				ParameterInfo[] parameters = method.GetParameters();
				for (int i = 0; i < args.Length; i++)
					if (args[i] != null && !parameters[i].ParameterType.IsInstanceOfType(args[i]))
						args[i] = Unwrap(args[i]);
				object result = method.Invoke(target, args);
				return new ReturnMessage(Wrap(result), args, args.Length, call.LogicalCallContext, call);
			}
			catch (TargetInvocationException e)
			{
				return new ReturnMessage(e.InnerException, call);
			}
			catch (Exception e)
			{
				return new ReturnMessage(e, call);
			}
		}

		private MethodInfo find(string name, int count)
		{
			Type type = target.GetType();
			MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);
			if (method == null && (name.StartsWith("get_") || name.StartsWith("set_")))
			{
				PropertyInfo property = type.GetProperty(name.Substring(4));
				if (property != null)
					method = name.StartsWith("get_") ? property.GetGetMethod() : property.GetSetMethod();
			}
			if (method == null)
				throw new NotImplementedException("The Visual Studio stand-in has no " + type.Name + "." + name);
			return method;
		}
	}
}
