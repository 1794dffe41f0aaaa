/*
 * Drives the test commands end to end through a Session on the sample solution and checks the
 * lines they log. run records how many lines already exist, executes a command, waits with
 * WaitForRun, and returns only the new lines joined by newlines, so each check sees a single run's
 * output. The caret position or the solution explorer selection decides what runs: a method,
 * class, namespace, file, folder, project or the whole solution. Other tests cover repeating the
 * last run, aborting a slow test, and the build behaviour of the runner variants.
 */
using System.IO;
using System.Linq;
using System.Threading;
using TestDriven.Services.TestRunner;
using Xunit;

namespace TestDriven.Tests
{
	/// <summary>Jobs 1-5: running the sample's tests through the add-in's commands.</summary>
	public class RunTestsTests
	{
		private const string TESTS = @"Calculator.Tests\CalculatorTests.cs";

		/// <summary>Runs the command to its end; the lines it logged.</summary>
		private static string run(Session session, string command = "RunTests")
		{
			// Taking the count before Exec keeps lines from earlier runs out of the result.
			int start = session.Lines.Count;
			Assert.True(session.Exec(command));
			session.WaitForRun();
			return string.Join("\n", session.Lines.Skip(start));
		}

		[Fact]
		public void CaretRunsItsMethodClassOrNamespace()
		{
			using (Session session = new Session())
			{
				session.Studio.OpenDocument(TESTS, 17);
				string text = run(session);
				Assert.Contains("Output/Test: ------ Test started: Assembly: Calculator.Tests.dll ------", text);
				Assert.Contains("Output/Test: TestCase 'Sample.Tests.CalculatorTests.Subtract' failed:", text);
				Assert.Matches(@"Output/Test: 0 passed, 1 failed, 0 skipped, took \d+\.\d\d seconds\.", text);
				Assert.Contains("StatusBar: 0 Passed, 1 Failed, 0 Skipped", text);
				Assert.Contains("Task: (0): TestCase 'Sample.Tests.CalculatorTests.Subtract' failed:", text);

				session.Studio.OpenDocument(TESTS, 7);
				text = run(session);
				Assert.Contains("TestCase 'Sample.Tests.CalculatorTests.Divide' not executed: Not written yet", text);
				Assert.Contains("Output/Test: 1 passed, 1 failed, 1 skipped", text);

				session.Studio.OpenDocument(TESTS, 3);
				text = run(session);
				Assert.Contains("Output/Test: TestCase 'Sample.Tests.Slow.SlowTests.RunsForAMinute'", text);
				Assert.Contains("Output/Test: 2 passed, 1 failed, 2 skipped", text);
			}
		}

		[Fact]
		public void SolutionExplorerRunsTheTestsOfTheSelection()
		{
			using (Session session = new Session())
			{
				session.Studio.SelectItems("Calculator.Tests");
				string project = run(session);
				Assert.Contains("Output/Test: 3 passed, 1 failed, 2 skipped", project);

				session.Studio.SelectItems(TESTS);
				Assert.Contains("Output/Test: 1 passed, 1 failed, 1 skipped", run(session));

				session.Studio.SelectItems(TESTS, "Calculator");
				// With a file and a project selected, Calculator.dll runs as well, followed by a
				// suite summary line.
				string two = run(session);
				Assert.Contains("Output/Test: ------ Test started: Assembly: Calculator.dll ------", two);
				Assert.Contains("Output/Test: ========== Test Suite(s): 0 passed, 1 failed, 1 skipped, took ", two);

				// An empty selection means the whole solution, so both assemblies run.
				session.Studio.SelectItems("");
				string solution = run(session);
				Assert.Contains("Assembly: Calculator.dll", solution);
				Assert.Contains("Assembly: Calculator.Tests.dll", solution);

				// Selecting the folder runs only the tests under it, and Calculator.dll is not
				// run.
				session.Studio.SelectItems("Tests");
				string folder = run(session);
				Assert.Contains("Output/Test: 3 passed, 1 failed, 2 skipped", folder);
				Assert.DoesNotContain("Assembly: Calculator.dll", folder);

				session.Studio.OpenDocument(@"WebSite\App_Code\Greeting.cs", 5);
				// Tests can't run in a web site project, so the command logs that message instead
				// of running them.
				Assert.Contains("Output/Test: Can't execute tests in 'Web Site' application.", run(session));
			}
		}

		[Fact]
		public void RepeatRunsTheLastTargetsAfterTheCaretMoved()
		{
			using (Session session = new Session())
			{
				session.Studio.OpenDocument(TESTS, 17);
				run(session);
				// Moving the caret does not change what RepeatTestRun runs: it runs Subtract alone
				// again.
				session.Studio.OpenDocument(TESTS, 11);
				string text = run(session, "RepeatTestRun");
				Assert.Contains("TestCase 'Sample.Tests.CalculatorTests.Subtract' failed", text);
				Assert.Contains("Output/Test: 0 passed, 1 failed, 0 skipped", text);
			}
		}

		[Fact]
		public void AbortStopsTheSlowTest()
		{
			using (Session session = new Session())
			{
				// With nothing running, AbortTestRun is unavailable and Exec returns false.
				Assert.False(session.Exec("AbortTestRun"));
				session.Studio.SelectItems(@"Calculator.Tests\Slow");
				Assert.True(session.Exec("RunTests"));
				// Waits up to a minute for the run to start, then half a second more so the slow
				// test is under way before the abort.
				for (int i = 0; i < 600 && !session.Text.Contains("Test started"); i++)
					Thread.Sleep(100);
				Thread.Sleep(500);
				Assert.True(session.Exec("AbortTestRun"));
				session.WaitForRun();
				Assert.Contains("Output/Test: Test(s) Aborted", session.Lines);
			}
		}

		[Fact]
		public void RunnerOptionsChooseTheBuild()
		{
			using (Session session = new Session())
			{
				string source = Path.Combine(session.SolutionDir, "Calculator.Tests", "CalculatorTests.cs");
				session.Studio.OpenDocument(TESTS, 17);
				string text = run(session, "RunTestsMSBuild");
				// This variant logs the build configuration and platform, but no "Build:
				// succeeded" line.
				Assert.Contains("Output/Build: Configuration: Debug Platform: AnyCPU", text);
				Assert.DoesNotContain("Build: succeeded", text);
				Assert.Contains("Output/Test: 0 passed, 1 failed, 0 skipped", text);

				session.Studio.EditDocument(TESTS, File.ReadAllText(source).Replace("Subtract(3, 2));", "Subtract(3, 2))"));
				text = run(session, "RunTestsMSBuild");
				Assert.Contains("Saved: " + source, text);
				Assert.Contains("Executed: File.SaveAll", text);
				Assert.Contains("Output/Build: CalculatorTests.cs(18,3): error CS1002: ; expected", text);
				Assert.Contains("Task: CalculatorTests.cs(18): ; expected", text);
				Assert.DoesNotContain("Test started", text);

				int start = session.Lines.Count;
				// RunTestsWithoutBuild logs no Build lines, yet Subtract still runs and fails as
				// before.
				Assert.True(session.Exec("RunTestsWithoutBuild"));
				session.WaitForRun();
				text = string.Join("\n", session.Lines.Skip(start));
				Assert.DoesNotContain("Build:", text);
				Assert.Contains("Output/Test: 0 passed, 1 failed, 0 skipped", text);
			}
		}
	}
}
