/*
 * Sample code for the tests: integer arithmetic, a Memory that returns its public Value field, and
 * a centimetre-to-inch converter. Divide uses integer division, which truncates toward zero and
 * throws DivideByZeroException when b is 0.
 */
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

namespace Sample
{
	public class Memory
	{
		public int Value;

		public int Recall()
		{
			return Value;
		}
	}
}

namespace Sample.Calc.Core.Units
{
	public class Converter
	{
		public double ToInches(double centimetres)
		{
			return centimetres / 2.54;
		}
	}
}
