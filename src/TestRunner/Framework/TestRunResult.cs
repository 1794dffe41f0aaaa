/*
 * Serializable overall outcome of a run; all three flags default to false.
 */
using System;

namespace TestDriven.TestRunner.Framework
{
	[Serializable]
	public class TestRunResult
	{
		public bool IsExecuted;
		public bool IsFailure;
		public bool IsSuccess;
	}
}
