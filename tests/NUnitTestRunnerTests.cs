/*
 * Runs NUnitTestRunner directly against the sample's Calculator.Tests assembly, with no IDE
 * session involved. The BuiltSample fixture copies the sample solution to a fresh temp folder,
 * builds it once with xbuild for the whole class, and deletes the folder afterwards. Each test
 * passes a Listener, run and a cref-style filter to the runner. The Listener acts as both the test
 * listener and the trace listener, collecting one TestResultSummary per test and all trace text
 * for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TestDriven.TestRunner.Adapters;
using TestDriven.TestRunner.Framework;
using TortaTec.Remoting;
using Xunit;

namespace TestDriven.Tests
{
	/// <summary>The NUnit runner run directly on the sample's test assembly, built once.</summary>
	public class NUnitTestRunnerTests : IClassFixture<NUnitTestRunnerTests.BuiltSample>
	{
		public class BuiltSample : IDisposable
		{
			/// <summary>
			/// The GUID-named folder keeps separate runs from sharing copied sources or build
			/// output.
			/// </summary>
			public readonly string Dir = Path.Combine(Path.GetTempPath(), "runner-" + Guid.NewGuid().ToString("N"));

			public BuiltSample()
			{
				Session.Copy(Path.Combine(Session.RepoDir, "example", "Sample"), Dir);
				Process build = Process.Start(new ProcessStartInfo("xbuild", "Sample.sln") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true });
				// Standard output is read to its end before WaitForExit, so a full pipe buffer
				// cannot stall the build.
				build.StandardOutput.ReadToEnd();
				build.WaitForExit();
			}

			public string TestAssembly
			{
				get { return Path.Combine(Dir, "Calculator.Tests", "bin", "Debug", "Calculator.Tests.dll"); }
			}

			public void Dispose()
			{
				Directory.Delete(Dir, true);
			}
		}

		/// <summary>
		/// Collects results and trace text. The overloads that take a category drop it and keep
		/// only the text.
		/// </summary>
		private class Listener : DisposableByRefObject, ITestListener, ITraceListener
		{
			public readonly List<TestResultSummary> Results = new List<TestResultSummary>();
			public readonly StringBuilder Text = new StringBuilder();

			public void TestFinished(TestResultSummary summary) { Results.Add(summary); }
			public void Write(string text) { Text.Append(text); }
			public void WriteLine(string text) { Text.AppendLine(text); }
			public void Write(string text, string category) { Text.Append(text); }
			public void WriteLine(string text, string category) { Text.AppendLine(text); }
		}

		private readonly BuiltSample sample;

		public NUnitTestRunnerTests(BuiltSample sample)
		{
			this.sample = sample;
		}

		private TestRunResult run(Listener listener, string assemblyPath, string testPath)
		{
			// The same listener is passed for both listener parameters.
			return new NUnitTestRunner().Run(listener, listener, assemblyPath, testPath);
		}

		private string[] names(string testPath)
		{
			Listener listener = new Listener();
			run(listener, sample.TestAssembly, testPath);
			// Every summary must report TotalTests equal to the number of results received. For
			// example, a filter that selects three tests must report 3 on each summary.
			Assert.All(listener.Results, r => Assert.Equal(listener.Results.Count, r.TotalTests));
			return listener.Results.Select(r => r.Name).ToArray();
		}

		[Fact]
		public void CrefSelectsTheTestsOfItsMethodClassOrNamespace()
		{
			Assert.Equal(new[] { "Sample.Tests.CalculatorTests.Subtract" }, names("M:Sample.Tests.CalculatorTests.Subtract"));
			// A method cref selects the same test whether or not it carries a parameter list.
			Assert.Equal(new[] { "Sample.Tests.CalculatorTests.Subtract" }, names("M:Sample.Tests.CalculatorTests.Subtract(System.Int32)"));
			// Only the part after the last dot is compared, so the class's three test names are
			// checked without their namespace.
			Assert.Equal(new[] { "AddsTwoNumbers", "Divide", "Subtract" }, names("T:Sample.Tests.CalculatorTests").Select(n => n.Substring(n.LastIndexOf('.') + 1)));
			string[] ns = names("N:Sample.Tests");
			Assert.All(ns, n => Assert.StartsWith("Sample.Tests.", n));
			Assert.Contains("Sample.Tests.Slow.SlowTests.RunsForAMinute", ns);
			// A null filter runs the same tests as the root namespace N:Sample, which holds more
			// tests than N:Sample.Tests.
			Assert.Equal(names("N:Sample"), names(null));
			Assert.True(names(null).Length > ns.Length);
		}

		[Fact]
		public void FailedTestMarksTheRunFailed()
		{
			Listener listener = new Listener();
			TestRunResult result = run(listener, sample.TestAssembly, "T:Sample.Tests.CalculatorTests");

			// One failing test makes the whole run a failure, while the run still counts as
			// executed.
			Assert.True(result.IsExecuted && result.IsFailure && !result.IsSuccess);
			TestResultSummary subtract = listener.Results.Single(r => r.IsFailure);
			Assert.Equal("Sample.Tests.CalculatorTests.Subtract", subtract.Name);
			Assert.Contains("But was:  5", subtract.Message);
			Assert.Contains("CalculatorTests.Subtract", subtract.StackTrace);
			Assert.Equal("NUnit", subtract.TestRunner);
			// A skipped test still produces a summary, with IsExecuted false and its reason as the
			// message.
			TestResultSummary divide = listener.Results.Single(r => r.Name.EndsWith("Divide"));
			Assert.False(divide.IsExecuted);
			Assert.Equal("Not written yet", divide.Message);
		}

		[Fact]
		public void RunOfNoTestsIsNotExecuted()
		{
			Listener listener = new Listener();
			// The class has no Multiply test, so the filter matches nothing: there are no
			// summaries and all three result flags stay false.
			TestRunResult result = run(listener, sample.TestAssembly, "M:Sample.Tests.CalculatorTests.Multiply");

			Assert.Empty(listener.Results);
			Assert.False(result.IsExecuted || result.IsSuccess || result.IsFailure);
		}

		[Fact]
		public void MissingAssemblyIsNotRun()
		{
			Listener listener = new Listener();
			TestRunResult result = run(listener, Path.Combine(sample.Dir, "Missing.dll"), null);

			Assert.False(result.IsExecuted);
			// The trace names only the file, not its full path.
			Assert.Equal("Missing.dll doesn't exist.", listener.Text.ToString().Trim());
		}

		[Fact]
		public void FileThatIsNotAnAssemblyIsNotRun()
		{
			Listener listener = new Listener();
			TestRunResult result = run(listener, Path.Combine(sample.Dir, "Sample.sln"), null);

			Assert.False(result.IsExecuted);
			// A file that exists but is not an assembly is reported through the trace; Run returns
			// normally instead of throwing.
			Assert.Equal("Sample.sln isn't a .NET assembly.", listener.Text.ToString().Trim());
		}
	}
}
