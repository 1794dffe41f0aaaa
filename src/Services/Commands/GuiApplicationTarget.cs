/*
 * Implements a command that starts an external GUI application on the selected project's output
 * assembly. The constructor looks up the registry-based configuration for the runner whose Name
 * matches applicationName, ignoring case, and keeps that runner's Application path only if the
 * file exists. Otherwise application stays null, QueryStatus marks the command invisible and
 * Available returns false. Exec gets the selected project, resolves its assembly path and launches
 * the application on it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using EnvDTE;
using TortaTec.ManagedAddIns;
using TortaTec.ManagedAddIns.Services;
using TortaTec.EnvDte;
using TestDriven.Configuration;
using Process = System.Diagnostics.Process;

namespace TestDriven.Services.Commands
{
	public class GuiApplicationTarget : Component, IDTCommandTarget, IDynamicCommand
	{
		private string application;

		public GuiApplicationTarget(string applicationName)
		{
			// This local has the same name as the field. On either early return the field stays
			// null.
			string application = findApplication(applicationName);
			if (application == null)
			{
				Trace.WriteLine(string.Format(
					"Application '{0}' not available",
					applicationName));
				return;
			}
			
			if (!File.Exists(application))
			{
				Trace.WriteLine(string.Format(
					"Couldn't find application '{0}' at {1}",
					applicationName,
					application));
				return;
			}
			this.application = application;
		}

		public void QueryStatus(
			string CmdName, 
			vsCommandStatusTextWanted NeededText, 
			ref vsCommandStatus StatusOption, 
			ref object CommandText)
		{
			if (application == null)
				StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusInvisible;
			else
				StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}

		public void Exec(
			string CmdName, 
			vsCommandExecOption ExecuteOption, 
			ref object VariantIn, 
			ref object VariantOut, 
			ref bool handled)
		{
			handled = true;

			startGuiApplication();
		}

		#region IDynamicCommand Members

		public bool Available
		{
			get
			{
				if (application == null)
					return false;
				else
					return true;
			}
		}

		#endregion

		/// <summary>
		/// Reads the registry configuration on every call and returns the first matching runner's
		/// Application, or null if no runner matches.
		/// </summary>
		private static string findApplication(string applicationName)
		{
			TestDrivenConfiguration config = new TestDrivenConfiguration();
			foreach(TestRunnerInfo testRunnerInfo in config.TestRunners)
				if (string.Compare(testRunnerInfo.Name, applicationName, true) == 0)
					return testRunnerInfo.Application;
			return null;
		}

		private void startGuiApplication()
		{
			DTE dte = (DTE) this.GetService(typeof(DTE));
			OutputWindowService outputWindowService = (OutputWindowService) this.GetService(typeof(OutputWindowService));

			Project project = ProjectUtils.SelectedProject(dte);
			if (project == null)
			{
				outputWindowService.TextWriter.WriteLine("Please select a project.");
				return;
			}
			
			// find the fullpath of the assembly for the selected project
			string assemblyPath = ProjectUtils.GetAssemblyPath(project);
			// With no resolvable assembly path, nothing is started and nothing is reported.
			if (assemblyPath == null)
				return;
			
			// The assembly path is quoted so that a path containing spaces arrives as one
			// argument.
			ProcessStartInfo startInfo = new ProcessStartInfo(
				application, 
				"\"" + assemblyPath + "\"");
			// UseShellExecute must be false for EnvironmentVariables to reach the child process.
			startInfo.UseShellExecute = false;

			// Run the application on the current runtime version
			string version = RuntimeEnvironment.GetSystemVersion();
			// ComPlus_Version tells the child process which CLR version to load, here the version
			// of the runtime hosting this code.
			startInfo.EnvironmentVariables["ComPlus_Version"] = version;

			Process.Start(startInfo);
		}
	}
}
