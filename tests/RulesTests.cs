/*
 * Unit tests for helpers that need no IDE session: parsing compiler-output lines into BuildTask,
 * reading version ranges in TargetFrameworkInfo, editing sections with ReflectorConfigFile,
 * rewriting stack frames with VSUtils, and loading a runners file through
 * TestDrivenConfigurationService. Each test builds its input inline. The two tests that touch disk
 * use temp paths and delete them in finally.
 */
using System;
using System.IO;
using TestDriven.Configuration;
using TestDriven.Services.Build;
using TestDriven.Services.Reflector;
using TestDriven.Services.TestRunner;
using Xunit;

namespace TestDriven.Tests
{
	public class RulesTests
	{
		[Fact]
		public void BuildTaskParsesErrorsAndWarningsOnly()
		{
			BuildTask error = BuildTask.TryParse(@"C:\src\Calc.cs(12,5): error CS1002: ; expected");
			Assert.Equal(new object[] { @"C:\src\Calc.cs", 12, 5, "error", "CS1002", "; expected" },
				new object[] { error.File, error.Line, error.Column, error.Type, error.Code, error.Description });
			// Leading spaces and a Unix path are accepted, while a line without the
			// file(line,column): type code: shape gives null.
			BuildTask warning = BuildTask.TryParse("  /src/Calc.cs(3,9): warning CS0168: The variable 'x' is declared but never used");
			Assert.Equal(new object[] { "/src/Calc.cs", 3, "warning", "CS0168" }, new object[] { warning.File, warning.Line, warning.Type, warning.Code });
			Assert.Null(BuildTask.TryParse("Build succeeded."));
		}

		[Fact]
		public void TargetFrameworkReadsVersionRange()
		{
			// In the a-b form, the low bound goes to AssemblyName.Version and the high bound to
			// MaxVersion. A single version leaves MaxVersion null, and a bare name leaves the
			// version null.
			TargetFrameworkInfo range = new TargetFrameworkInfo("nunit.framework, Version=1.0-2.0");
			Assert.Equal("nunit.framework", range.AssemblyName.Name);
			Assert.Equal(new Version(1, 0), range.AssemblyName.Version);
			Assert.Equal(new Version(2, 0), range.MaxVersion);

			TargetFrameworkInfo single = new TargetFrameworkInfo("nunit.framework, Version=2.2.0.0, Culture=neutral");
			Assert.Equal(new Version(2, 2, 0, 0), single.AssemblyName.Version);
			Assert.Null(single.MaxVersion);

			TargetFrameworkInfo name = new TargetFrameworkInfo("nunit.framework");
			Assert.Equal("nunit.framework", name.AssemblyName.Name);
			Assert.Null(name.AssemblyName.Version);
		}

		[Fact]
		public void ReflectorConfigKeepsOtherSections()
		{
			string file = Path.GetTempFileName();
			try
			{
				File.WriteAllText(file, "[Window]\nLeft=10\n\n[AssemblyManager]\n\"old.dll\"\n");
				ReflectorConfigFile config = new ReflectorConfigFile(file);
				config.Load();
				// ClearSection removes the old entry before the new one is added. The second,
				// identical SetValue must not add a duplicate, as Assert.Single checks.
				config.ClearSection("[AssemblyManager]");
				config.SetValue("[AssemblyManager]", "\"new.dll\"");
				config.SetValue("[AssemblyManager]", "\"new.dll\"");
				config.Save();

				string[] lines = File.ReadAllLines(file);
				// The [Window] section and its value survive the rewrite.
				Assert.Equal("Left=10", lines[Array.IndexOf(lines, "[Window]") + 1]);
				Assert.Equal("\"new.dll\"", lines[Array.IndexOf(lines, "[AssemblyManager]") + 1]);
				Assert.DoesNotContain("\"old.dll\"", lines);
				Assert.Single(lines, "\"new.dll\"");
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void StackFramesBecomeVisualStudioLines()
		{
			VSUtils utils = VSUtils.CreateProvider("at", "in {0}:line {1}");
			string frame = "   at Sample.CalcTests.Adds() in /src/CalcTests.cs:line 42";
			Assert.Equal("/src/CalcTests.cs(42,0): at Sample.CalcTests.Adds()", utils.GetVisualStudioStackFrame(frame));
			Assert.Equal(42, utils.GetStackFrame(frame).GetFileLineNumber());
			Assert.Equal("/src/CalcTests.cs", utils.GetStackFrame(frame).GetFileName());

			// A frame without a location is only trimmed and GetStackFrame returns null for it;
			// text that is not a frame passes through unchanged.
			Assert.Equal("at Sample.CalcTests.Adds()", utils.GetVisualStudioStackFrame("   at Sample.CalcTests.Adds()"));
			Assert.Null(utils.GetStackFrame("   at Sample.CalcTests.Adds()"));
			Assert.Equal("Expected: 3", utils.GetVisualStudioStackFrame("Expected: 3"));
		}

		[Fact]
		public void ConfigurationReadsRunnerFile()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			try
			{
				File.WriteAllText(Path.Combine(dir, "runners.xml"),
					@"<TestDriven><TestRunners>
	<TestRunner Name='NUnit' AssemblyPath='NUnit/Runner.dll' TypeName='Ns.Runner' Application='NUnit/gui.exe'>
		<TargetFramework AssemblyName='nunit.framework, Version=2.0-2.2'/>
	</TestRunner>
	<TestRunner Name='Ad hoc' AssemblyPath='AdHoc.dll' TypeName='Ns.AdHoc'/>
</TestRunners></TestDriven>");
				TestRunnerInfo[] runners = new TestDrivenConfigurationService(dir, "runners.xml").GetConfig().TestRunners;

				Assert.Equal(2, runners.Length);
				// Relative paths resolve against the config folder, and the first runner gets
				// priority 0 while the second gets 1.
				Assert.Equal(new object[] { "NUnit", Path.Combine(dir, "NUnit/Runner.dll"), "Ns.Runner", Path.Combine(dir, "NUnit/gui.exe"), 0 },
					new object[] { runners[0].Name, runners[0].AssemblyFullPath, runners[0].TypeName, runners[0].Application, runners[0].Priority });
				Assert.Equal(new Version(2, 2), runners[0].TargetFrameworks[0].MaxVersion);
				// A runner with no Application attribute and no TargetFramework element has null
				// for both.
				Assert.Equal(new object[] { "Ad hoc", null, null, 1 },
					new object[] { runners[1].Name, runners[1].Application, runners[1].TargetFrameworks, runners[1].Priority });

				// A missing config file throws ApplicationException, and its message names the
				// file.
				ApplicationException missing = Assert.Throws<ApplicationException>(
					() => new TestDrivenConfigurationService(dir, "none.xml").GetConfig());
				Assert.Contains("none.xml", missing.Message);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
