using System;

namespace Sample
{
	public class Calculator
	{
		/// <summary>Adds two numbers.</summary>
		/// <test cref="M:Sample.Tests.CalculatorTests.AddsTwoNumbers"/>
		public int Add(int a, int b)
		{
			return a + b;
		}

		public int Divide(int a, int b)
		{
			return a / b;
		}

		public int Subtract(int a, int b)
		{
			return a + b;
		}
	}
}
