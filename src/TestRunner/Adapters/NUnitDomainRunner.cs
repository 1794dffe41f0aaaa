using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using NUnit;
using NUnit.Framework.Api;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;

using TestDriven.TestRunner.Framework;

using ITestListener = TestDriven.TestRunner.Framework.ITestListener;
using INUnitTestListener = NUnit.Framework.Interfaces.ITestListener;

namespace TestDriven.TestRunner.Adapters
{
	/// <summary>
	/// Lives in the test assembly's AppDomain: loads the assembly with NUnit's runner, runs the
	/// tests that the cref selects and reports each test case to the listeners of the add-in.
	/// </summary>
	public class NUnitDomainRunner : MarshalByRefObject
	{
		private NUnitTestAssemblyRunner runner;

		public NUnitDomainRunner()
		{
			// This assembly (and the NUnit beside it, when the test assembly's folder has none)
			// is loaded from its own folder, not the test assembly's.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(resolveAssembly);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath, string testRunnerName)
		{
			Dictionary<string, object> settings = new Dictionary<string, object>();
			settings[FrameworkPackageSettings.NumberOfTestWorkers] = 0;
			runner = new NUnitTestAssemblyRunner(new DefaultTestAssemblyBuilder());
			ITest test = runner.Load(assemblyPath, settings);
			if (test.RunState == RunState.NotRunnable)
				traceListener.WriteLine((string) test.Properties.Get(PropertyNames.SkipReason), "INFO");

			TestFilter filter = GetFilter(testPath);
			ResultListener listener = new ResultListener(testListener, traceListener, testRunnerName, runner.CountTestCases(filter));
			ITestResult result = runner.Run(listener, filter);

			TestRunResult runResult = new TestRunResult();
			runResult.IsExecuted = result.PassCount + result.FailCount + result.WarningCount > 0;
			runResult.IsFailure = result.FailCount > 0;
			runResult.IsSuccess = runResult.IsExecuted && !runResult.IsFailure;
			return runResult;
		}

		public void Stop()
		{
			if (runner != null)
				runner.StopRun(true);
		}

		/// <summary>
		/// The filter for a cref: <c>M:</c> a method (parameters stripped), <c>T:</c> a class,
		/// <c>N:</c> a namespace (NUnit's suite of that full name holds its classes and the
		/// namespaces below); all tests when there is none.
		/// </summary>
		public static TestFilter GetFilter(string testPath)
		{
			if (testPath == null)
				return TestFilter.Empty;

			string name = testPath.Substring(2);
			int parameters = name.IndexOf('(');
			if (parameters >= 0)
				name = name.Substring(0, parameters);

			TNode filter = new TNode("filter");
			filter.AddElement("test", name);
			return TestFilter.FromXml(filter);
		}

		private class ResultListener : INUnitTestListener
		{
			private ITestListener testListener;
			private ITraceListener traceListener;
			private string testRunnerName;
			private int totalTests;

			public ResultListener(ITestListener testListener, ITraceListener traceListener, string testRunnerName, int totalTests)
			{
				this.testListener = testListener;
				this.traceListener = traceListener;
				this.testRunnerName = testRunnerName;
				this.totalTests = totalTests;
			}

			public void TestStarted(ITest test)
			{
			}

			public void TestFinished(ITestResult result)
			{
				if (result.Output.Length > 0)
					traceListener.Write(result.Output);

				if (result.Test.IsSuite)
					return;

				TestStatus status = result.ResultState.Status;
				TestResultSummary summary = new TestResultSummary();
				summary.Name = result.FullName;
				summary.IsExecuted = status == TestStatus.Passed || status == TestStatus.Failed || status == TestStatus.Warning;
				summary.IsFailure = status == TestStatus.Failed;
				summary.IsSuccess = status == TestStatus.Passed || status == TestStatus.Warning;
				summary.Message = result.Message;
				summary.StackTrace = result.StackTrace;
				summary.TestRunner = testRunnerName;
				summary.TotalTests = totalTests;
				testListener.TestFinished(summary);
			}

			public void TestOutput(TestOutput output)
			{
				traceListener.Write(output.Text);
			}

			public void SendMessage(TestMessage message)
			{
			}
		}

		private static Assembly resolveAssembly(object sender, ResolveEventArgs args)
		{
			string file = Path.Combine(Path.GetDirectoryName(typeof(NUnitDomainRunner).Assembly.Location), new AssemblyName(args.Name).Name + ".dll");
			return File.Exists(file) ? Assembly.LoadFrom(file) : null;
		}
	}
}
