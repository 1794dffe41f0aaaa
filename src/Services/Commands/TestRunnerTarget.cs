/*
 * Implements a command that asks VSTestRunner to start a run with a configured runner name and the
 * runLastTargets flag. QueryStatus disables the command while a run is in progress. Available
 * hides it when TestRunnersService is missing, when the named runner is unknown, or when a dynamic
 * runner reports itself unavailable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using EnvDTE;
using TortaTec.ManagedAddIns;
using TestDriven.Services.TestRunner;
using TestDriven.TestRunner.Framework;

namespace TestDriven.Services.Commands
{
	public class TestRunnerTarget : Component, IDTCommandTarget, IDynamicCommand
	{
		private string testRunnerName;
		private bool runLastTargets;
		
		public TestRunnerTarget(string testRunner, bool runLastTargets)
		{
			this.testRunnerName = testRunner;
			this.runLastTargets = runLastTargets;
		}

		public void Exec(
			string CmdName, 
			vsCommandExecOption ExecuteOption, 
			ref object VariantIn, 
			ref object VariantOut, 
			ref bool handled)
		{
			VSTestRunner testRunner = (VSTestRunner) 
				base.GetService(typeof(VSTestRunner));
			testRunner.Start(testRunnerName, runLastTargets);

			handled = true;
		}

		public void QueryStatus(
			string CmdName, 
			vsCommandStatusTextWanted NeededText, 
			ref vsCommandStatus StatusOption, 
			ref object CommandText)
		{
			VSTestRunner testRunner = (VSTestRunner) 
				base.GetService(typeof(VSTestRunner));
			// Supported without Enabled shows the command greyed out during a run, so a second run
			// cannot start from it.
			if (!testRunner.IsTesting)
				StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
			else
				StatusOption = vsCommandStatus.vsCommandStatusSupported;
		}

		#region IDynamicCommand Members

		public bool Available
		{
			get
			{
				TestRunnersService testRunnersService = (TestRunnersService)
					base.GetService(typeof(TestRunnersService));
				if (testRunnersService == null)
				{
					Trace.WriteLine("Couldn't find 'TestRunnersService'");
					return false;
				}

				// A null runner name is not tied to a specific runner, so the command is available
				// whenever the service exists.
				if (testRunnerName == null)
					return true;

				ITestRunner testRunner = testRunnersService.GetTestRunner(testRunnerName);
				if (testRunner == null)
					return false;

				IDynamicTestRunner dynamicTestRunner = testRunner as IDynamicTestRunner;
				if (dynamicTestRunner == null)
					return true;

				// An exception from the runner's own Available is traced and treated as
				// unavailable, so it hides the command instead of propagating.
				try
				{
					return dynamicTestRunner.Available;
				}
				catch(Exception ex)
				{
					Trace.WriteLine(ex);
					return false;
				}
			}
		}

		#endregion
	}
}
