using NUnit.Framework;

namespace Sample.Tests
{
	[TestFixture]
	public class CalculatorTests
	{
		[Test]
		public void AddsTwoNumbers()
		{
			Assert.AreEqual(5, new Calculator().Add(2, 3));
		}

		[Test]
		public void Subtract()
		{
			Assert.AreEqual(1, new Calculator().Subtract(3, 2));
		}

		[Test, Ignore("Not written yet")]
		public void Divide()
		{
		}
	}
}
