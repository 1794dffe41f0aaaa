/*
 * Public fields describing one test result, with its runner name, timing and a total test count;
 * serializable so instances can be copied by value.
 */
using System;

namespace TestDriven.Services.TestRunner
{
	[Serializable]
	public class TestEventArgs : EventArgs
	{
		public bool IsExecuted;
		public bool IsFailure;
		public bool IsSuccess;
		public string Message;
		public string Name;
		public string StackTrace;
		public string TestRunner;
		public TimeSpan TimeSpan;
		public int TotalTests;
	}
}
