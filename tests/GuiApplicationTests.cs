/*
 * Exercises the per-runner GUI command and the Test With menu button against a registry entry for
 * the NUnit runner. A module initializer points Mono's registry at a temp folder before anything
 * reads the registry. Each test then calls Register, which writes a shell script that records its
 * arguments to an args file and stores the script's path under RunnerKey. StartedWith polls for
 * that file to learn which assembly was launched. Dispose removes the runner key and the temp
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using TortaTec.ManagedAddIns.CommandBars;
using TortaTec.ManagedAddIns.Services;
using Xunit;

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// The attribute is declared here so the compiler, which recognises it by its full name, runs
	/// UseTempRegistry when the module loads.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace TestDriven.Tests
{
	// Not beside StartTests, which expects no runner registered.
	[Collection("Registry")]
	public class GuiApplicationTests : IDisposable
	{
		const string RunnerKey = @"SOFTWARE\TortaTec\TestDriven.NET\TestRunners\NUnit";
		const string TestWith = "Project and Solution Context Menus/Project/Test With";
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder for the
		/// script and its args file.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		// Mono keeps HKLM under MONO_REGISTRY_PATH, read when the registry is first used: the tests' runners go to a temp folder.
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void UseTempRegistry()
		{
			string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			// Deletes the temp registry folder when the app domain unloads, if registry writes
			// ever created it.
			AppDomain.CurrentDomain.DomainUnload += delegate { if (Directory.Exists(registry)) Directory.Delete(registry, true); };
		}

		public GuiApplicationTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			// The false argument keeps the delete from throwing when a test never created the key.
			Registry.LocalMachine.DeleteSubKeyTree(RunnerKey, false);
			Directory.Delete(dir, true);
		}

		/// <summary>Registers the "NUnit" runner with an application that records its arguments.</summary>
		string Register(bool exists = true)
		{
			string application = Path.Combine(dir, "gui.sh"), args = Path.Combine(dir, "args");
			// With exists false no script is written, but the registry still names its path;
			// MissingApplicationHidesCommandAndButton relies on this.
			if (exists)
			{
				// The script writes to args.tmp first and then renames it, so StartedWith never
				// reads a half-written args file.
				File.WriteAllText(application, "#!/bin/sh\necho \"$@\" > \"" + args + ".tmp\" && mv \"" + args + ".tmp\" \"" + args + "\"\n");
				// WaitForExit makes sure the script is executable before the command can try to
				// start it.
				Process.Start("chmod", "+x \"" + application + "\"").WaitForExit();
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunnerKey))
			{
				key.SetValue("", "1");
				key.SetValue("Application", application);
			}
			return args;
		}

		static string StartedWith(string args)
		{
			// Waits at most 100 × 100 ms, about ten seconds. If the file never appears,
			// ReadAllText throws and the test fails.
			for (int i = 0; i < 100 && !File.Exists(args); i++)
				Thread.Sleep(100);
			return File.ReadAllText(args).Trim();
		}

		// Mono's registry keeps key names in lower case: the runner "NUnit" comes back as "nunit".
		static string[] Captions(ICommandBar bar)
		{
			// Control indices on the bar run from 1 to Count, so the range starts at 1.
			return Enumerable.Range(1, bar.Controls.Count).Select(i => bar.Controls[i].Caption.ToLower()).ToArray();
		}

		[Fact]
		public void CommandStartsApplicationOnSelectedProject()
		{
			string args = Register();
			using (Session session = new Session())
			{
				session.Studio.SelectItems("Calculator.Tests");
				Assert.True(session.Exec("NUnitGui"));
				// With Calculator.Tests selected, the script receives that project's Debug output
				// assembly as its only argument.
				Assert.Equal(Path.Combine(session.SolutionDir, "Calculator.Tests", "bin", "Debug", "Calculator.Tests.dll"), StartedWith(args));
			}
		}

		[Fact]
		public void ButtonStartsApplicationAndGoesOnDisconnect()
		{
			string args = Register();
			ICommandBar bar;
			using (Session session = new Session())
			{
				bar = session.GetService<CommandBarsService>().FindCommandBar(TestWith);
				Assert.Contains("nunit", Captions(bar));
				session.Studio.OpenDocument("Calculator/Calculator.cs", 1);
				session.Studio.ClickButton(TestWith + "/NUnit");
				// The open document belongs to Calculator, so the button launches Calculator.dll.
				Assert.Equal(Path.Combine(session.SolutionDir, "Calculator", "bin", "Debug", "Calculator.dll"), StartedWith(args));
			}
			// The bar is still reachable after the session is disposed, which shows that the
			// button was removed on disconnect.
			Assert.DoesNotContain("nunit", Captions(bar));
		}

		[Fact]
		public void NoProjectSelected()
		{
			Register();
			using (Session session = new Session())
			{
				// An empty selection still lets Exec report success, and the request to select a
				// project appears as an Output line.
				session.Studio.SelectItems("");
				Assert.True(session.Exec("NUnitGui"));
				Assert.Contains(session.Lines, l => l.StartsWith("Output/") && l.EndsWith(": Please select a project."));
			}
		}

		[Fact]
		public void MissingApplicationHidesCommandAndButton()
		{
			Register(false);
			using (Session session = new Session())
			{
				// With no script on disk, Exec returns false and the menu has no nunit caption.
				Assert.False(session.Exec("NUnitGui"));
				Assert.DoesNotContain("nunit", Captions(session.GetService<CommandBarsService>().FindCommandBar(TestWith)));
			}
		}
	}
}
