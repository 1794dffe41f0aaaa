using System;
using System.Reflection;

namespace TortaTec.Xml.Documentation
{
	public class MemberInfoUtilities
	{
		/// <summary>
		/// The XML documentation ID of the member: T: (nested types with '.'), M: with the
		/// parameter types when there are any (#ctor, #cctor for constructors), a property's
		/// accessor gives the property's P:, F:, E:.
		/// </summary>
		public static string GetNameForMember(MemberInfo member)
		{
			Type type = member as Type;
			if (type != null)
				return "T:" + getTypeName(type);

			MethodBase method = member as MethodBase;
			if (method == null)
			{
				string prefix = member is PropertyInfo ? "P:" : member is FieldInfo ? "F:" : "E:";
				return prefix + getTypeName(member.DeclaringType) + "." + member.Name;
			}

			if (method.IsSpecialName)
				foreach (PropertyInfo property in method.DeclaringType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
					if (property.GetGetMethod(true) == method || property.GetSetMethod(true) == method)
						return GetNameForMember(property);

			string name = method is ConstructorInfo ? (method.IsStatic ? "#cctor" : "#ctor") : method.Name;
			if (method.IsGenericMethodDefinition)
				name += "``" + method.GetGenericArguments().Length;
			ParameterInfo[] parameters = method.GetParameters();
			if (parameters.Length > 0)
			{
				string[] types = new string[parameters.Length];
				for (int i = 0; i < parameters.Length; i++)
					types[i] = getTypeName(parameters[i].ParameterType);
				name += "(" + string.Join(",", types) + ")";
			}
			return "M:" + getTypeName(method.DeclaringType) + "." + name;
		}

		private static string getTypeName(Type type)
		{
			return (type.FullName ?? type.Name).Replace('+', '.').Replace('&', '@');
		}
	}
}
