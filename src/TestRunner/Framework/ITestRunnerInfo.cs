/*
 * Tells the add-in whether to build and save before a run.
 */
using System.Collections;

namespace TestDriven.TestRunner.Framework
{
	public interface ITestRunnerInfo
	{
		bool BuildRequired { get; }
		bool SaveAllRequired { get; }
		IDictionary BuildGlobalProperties { get; }
	}
}
