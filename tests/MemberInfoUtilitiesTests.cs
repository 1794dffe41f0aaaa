/*
 * Checks that MemberInfoUtilities.GetNameForMember returns XML documentation IDs for the members
 * of Nested: T: for the type, #ctor with its parameter type for the constructor, P: for the
 * property reached through its get_Count accessor, and M: with full parameter type names for a
 * method.
 */
using System.Reflection;
using TortaTec.Xml.Documentation;
using Xunit;

namespace TestDriven.Tests
{
	public class MemberInfoUtilitiesTests
	{
		public class Nested
		{
			public Nested(int a) { }
			public int Count { get { return 0; } }
			public void Add(int a, string b) { }
		}

		[Fact]
		public void GivesTheDocumentationIdOfEachMember()
		{
			Assert.Equal("T:TestDriven.Tests.MemberInfoUtilitiesTests.Nested", MemberInfoUtilities.GetNameForMember(typeof(Nested)));
			Assert.Equal("M:TestDriven.Tests.MemberInfoUtilitiesTests.Nested.#ctor(System.Int32)", MemberInfoUtilities.GetNameForMember(typeof(Nested).GetConstructors()[0]));
			Assert.Equal("P:TestDriven.Tests.MemberInfoUtilitiesTests.Nested.Count", MemberInfoUtilities.GetNameForMember(typeof(Nested).GetMethod("get_Count")));
			Assert.Equal("M:TestDriven.Tests.MemberInfoUtilitiesTests.Nested.Add(System.Int32,System.String)", MemberInfoUtilities.GetNameForMember(typeof(Nested).GetMethod("Add")));
		}
	}
}
