using System;
using System.IO;
using EnvDTE;
using Xunit;

namespace TestDriven.Tests
{
	/// <summary>Jobs 6 (build), 12 (help) and 14 (connect and route).</summary>
	[Collection("Registry")]
	public class StartTests
	{
		[Fact]
		public void ConnectRegistersTheAvailableCommandsAndRoutesThem()
		{
			using (Session session = new Session())
			{
				Assert.NotNull(session.Studio.DTE.Commands.Item("TestDriven.NET.RunTests", -1));
				// No runner of that name is registered, so the GUI application command is left out.
				Assert.Throws<ArgumentException>(() => session.Studio.DTE.Commands.Item("TestDriven.NET.NUnitGui", -1));
				Assert.False(session.Exec("NUnitGui"));
				// The abort command is only enabled while tests run.
				Assert.False(session.Exec("AbortTestRun"));
				Assert.Contains("Command refused: TestDriven.NET.AbortTestRun", session.Lines);
			}
		}

		[Fact]
		public void HelpNavigatesToTheHelpPage()
		{
			using (Session session = new Session())
			{
				Assert.True(session.Exec("Help"));
				Assert.Contains("Navigate: http://www.addin-help.example/addinhelp.htm", session.Lines);
			}
		}

		[Fact]
		public void BuildSavesDocumentsAndFailsOnACompileError()
		{
			using (Session session = new Session())
			{
				Assert.True(session.Exec("Build"));
				Assert.Contains("Build: succeeded", session.Lines);

				string file = Path.Combine(session.SolutionDir, "Calculator", "Calculator.cs");
				session.Studio.EditDocument(file, File.ReadAllText(file).Replace("return a + b;", "return a +;"));
				Assert.True(session.Exec("Build"));
				Assert.Contains("Saved: " + file, session.Lines);
				Assert.Contains("Build: failed", session.Lines);
			}
		}
	}
}
