/*
 * Runs an assembly's tests, optionally narrowed by testPath, and can abort.
 */
namespace TestDriven.TestRunner.Framework
{
	public interface ITestRunner
	{
		TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath);
		void Abort();
	}
}
