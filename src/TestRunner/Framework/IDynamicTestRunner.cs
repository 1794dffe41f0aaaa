/*
 * Lets a test runner report whether it can be used at all.
 */
namespace TestDriven.TestRunner.Framework
{
	public interface IDynamicTestRunner
	{
		bool Available { get; }
	}
}
