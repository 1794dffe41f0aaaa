/*
 * Serializable result of one test case, with the run's test total and runner name.
 */
using System;

namespace TestDriven.TestRunner.Framework
{
	[Serializable]
	public class TestResultSummary
	{
		public bool IsExecuted;
		public bool IsFailure;
		public bool IsSuccess;
		public string Message;
		public string Name;
		public string StackTrace;
		public string TestRunner;
		public int TotalTests;
	}
}
