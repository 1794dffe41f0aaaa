/*
 * Checks the GoToTest command and the test view service against the sample solution, with each
 * test opening a fresh Session. The goToTest helper opens Calculator/Calculator.cs at a line, runs
 * GoToTest with an optional cref and returns the last line the session logged. The tests helper
 * builds the matching expected Document line for CalculatorTests.cs. The last test also subscribes
 * to the service's FoundTestFixture and FoundTest events, calls FindTests and polls until every
 * expected path has arrived.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TestDriven.Services;
using Xunit;

namespace TestDriven.Tests
{
	public class GoToTestTests
	{
		/// <summary>
		/// Only the final logged line is returned, so a command that logs several lines is judged
		/// by its last one. The cref, when given, goes to Exec as the command's argument.
		/// </summary>
		private static string goToTest(Session session, int line, string cref = null)
		{
			session.Studio.OpenDocument(@"Calculator/Calculator.cs", line);
			session.Exec("GoToTest", cref);
			return session.Lines.Last();
		}

		private static string tests(Session session, int line)
		{
			return "Document: " + Path.Combine(session.SolutionDir, "Calculator.Tests", "CalculatorTests.cs") + "(" + line + ")";
		}

		[Fact]
		public void GoesToTheTestOfTheDocCommentBeforeTheConventions()
		{
			using (Session session = new Session())
				Assert.Equal(tests(session, 9), goToTest(session, 9));
		}

		[Fact]
		public void GoesByTheNamingConventionsOrTheGivenCref()
		{
			using (Session session = new Session())
			{
				Assert.Equal(tests(session, 15), goToTest(session, 19)); // Ns.Tests.ClassTests.Method
				Assert.Equal(tests(session, 6), goToTest(session, 5)); // Ns.Tests.ClassTests
				Assert.Equal(tests(session, 37), goToTest(session, 32)); // Ns.Tests.ClassFixture.Method
				Assert.Equal(tests(session, 34), goToTest(session, 28)); // Ns.Tests.ClassFixture
				Assert.Equal(tests(session, 50), goToTest(session, 43)); // Company.App.Testing.Layer.Ns.ClassTestFixture.TestMethod
				Assert.Equal("Error: Couldn't find test.", goToTest(session, 30));
				Assert.Equal(tests(session, 21), goToTest(session, 30, "M:Sample.Tests.CalculatorTests.Divide"));
				Assert.Equal("Error: Couldn't find cref 'M:Nope' in Solution.", goToTest(session, 30, "M:Nope"));
			}
		}

		[Fact]
		public void FindsTheTestsAlsoOfInheritedFixturesAndGoesToOne()
		{
			using (Session session = new Session())
			{
				TestViewService service = session.GetService<TestViewService>();
				service.GoToTest("Sample.Calc.Testing.Core.Units.ConverterTestFixture.TestToInches");
				Assert.Equal(tests(session, 49), session.Lines.Last());

				List<string> found = new List<string>();
				// The handlers lock the list because the loop below reads its Count while
				// FindTests reports its results in the background.
				service.FoundTestFixture += (source, e) => { lock (found) found.Add(e.TestPath); };
				service.FoundTest += (source, e) => { lock (found) found.Add(e.TestPath + "()"); };
				service.FindTests();
				// Polls every 100 ms for at most 600 tries, about a minute, until the 11 expected
				// entries are in. The Assert.Equal that follows also checks their order, with each
				// fixture listed before its tests.
				for (int i = 0; i < 600 && found.Count < 11; i++)
					Thread.Sleep(100);
				Assert.Equal(new[] {
					"Sample.Tests.CalculatorTests", "Sample.Tests.CalculatorTests.AddsTwoNumbers()", "Sample.Tests.CalculatorTests.Subtract()", "Sample.Tests.CalculatorTests.Divide()",
					"Sample.Tests.MemoryFixtureBase", "Sample.Tests.MemoryFixture", "Sample.Tests.MemoryFixture.Recall()",
					"Sample.Calc.Testing.Core.Units.ConverterTestFixture", "Sample.Calc.Testing.Core.Units.ConverterTestFixture.TestToInches()",
					"Sample.Tests.Slow.SlowTests", "Sample.Tests.Slow.SlowTests.RunsForAMinute()" }, found);

				service.GoToTest("Sample.Tests.MemoryFixture.Recall");
				Assert.Equal(tests(session, 36), session.Lines.Last());
			}
		}
	}
}
