using System;
using System.Reflection;

namespace TortaTec.Xml.Documentation
{
	public class MemberInfoUtilities
	{
		public static string GetNameForMember(MemberInfo member) { throw new NotImplementedException(); }
	}
}
