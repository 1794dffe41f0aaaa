/*
 * NUnit fixtures for the sample Calculator, Memory and Converter classes, spread over three
 * namespaces. Divide carries Ignore, so NUnit reports it as skipped instead of running its empty
 * body.
 */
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

namespace Sample.Tests
{
	[TestFixture]
	public abstract class MemoryFixtureBase
	{
	}

	public class MemoryFixture : MemoryFixtureBase
	{
		[Test]
		public void Recall()
		{
			Assert.AreEqual(0, new Memory().Recall());
		}
	}
}

namespace Sample.Calc.Testing.Core.Units
{
	[TestFixture]
	public class ConverterTestFixture
	{
		[Test]
		public void TestToInches()
		{
			// 2.54 centimetres divided by 2.54 gives 1.0, and the third argument lets the result
			// differ from 1.0 by up to 0.001.
			Assert.AreEqual(1.0, new Sample.Calc.Core.Units.Converter().ToInches(2.54), 0.001);
		}
	}
}
