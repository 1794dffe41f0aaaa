/*
 * Declares the callbacks a test listener gets for run and suite start and finish, test completion,
 * aborts and unhandled exceptions.
 */
using System;

namespace TestDriven.Services.TestRunner
{
	/// <summary>
	/// Matches the signature of TestFinnished, which receives a TestEventArgs.
	/// </summary>
	public delegate void TestEventHandler(object source, TestEventArgs args);

	public interface IVSTestListener
	{
		void RunStarted(object sender, EventArgs e);
		void RunFinnished(object sender, EventArgs e);
		void SuiteStarted(object sender, EventArgs e);
		void SuiteFinnished(object sender, EventArgs e);
		void Aborted(object sender, EventArgs e);
		void Exception(object sender, UnhandledExceptionEventArgs e);
		void TestFinnished(object sender, TestEventArgs e);
	}
}
