using TestDriven.Services.Build;
using Xunit;

namespace TestDriven.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void ParsesAnErrorLine()
		{
			Assert.NotNull(BuildTask.TryParse("a.cs(1,2): error CS0001: x"));
		}
	}
}
