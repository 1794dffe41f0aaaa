/*
 * Called when a test run starts and when it finishes.
 */
using System;

namespace TestDriven.TestRunner.Framework
{
	public interface ITestRunnerListener
	{
		void RunStarted(object sender, EventArgs e);
		void RunFinnished(object sender, EventArgs e);
	}
}
