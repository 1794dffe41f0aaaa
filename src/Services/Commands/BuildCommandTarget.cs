/*
 * Implements a Visual Studio command that clears the output pane, saves open documents and builds
 * the solution. build first raises an IDE command looked up by GUID and numeric ID, and falls back
 * to SolutionBuild.Build when that command is not available. The solution's build state is then
 * turned into a success flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using EnvDTE;
using TortaTec.ManagedAddIns.Services;
using Thread = System.Threading.Thread;

namespace TestDriven.Services.Commands
{
	public class BuildCommandTarget : Component, EnvDTE.IDTCommandTarget
	{
		private EnvDTE.DTE dte;

		/// <summary>
		/// The DTE is fetched when the component is sited, so Exec and Build only work after
		/// siting; until then dte is null.
		/// </summary>
		public override System.ComponentModel.ISite Site
		{
			get
			{
				return base.Site;
			}
			set
			{
				base.Site = value;
				if (base.Site != null)
					dte = (EnvDTE.DTE)base.GetService(typeof(EnvDTE.DTE));
			}
		}

		public void Exec(
			string CmdName, 
			vsCommandExecOption ExecuteOption, 
			ref object VariantIn, 
			ref object VariantOut, 
			ref bool handled)
		{
			OutputWindowService outputWindowService = (OutputWindowService) base.GetService(typeof(OutputWindowService));
			outputWindowService.OutputWindowPane.Clear();

			DocumentUtilities.SaveDocuments(dte);

			// Exec does not wait, so its result is usually false while the build is still running,
			// and it is ignored here.
			Build(false);

			handled = true;
		}

		public void QueryStatus(
			string CmdName, 
			vsCommandStatusTextWanted NeededText, 
			ref vsCommandStatus StatusOption, 
			ref object CommandText)
		{
			StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}

		public bool Build(bool waitForBuild)
		{
			return build(waitForBuild);
		}

		private bool build(bool waitForBuild)
		{
			EnvDTE.SolutionBuild solutionBuild = dte.Solution.SolutionBuild;
			if (!buildCommand(waitForBuild))
			{
				Trace.WriteLine("Doing full solution build.");
				solutionBuild.Build(waitForBuild);
			}
			
			// Success means the build has finished and LastBuildInfo, the number of projects that
			// failed, is zero. A build that is still in progress or has not started reports false.
			switch(solutionBuild.BuildState)
			{
				case vsBuildState.vsBuildStateDone: return solutionBuild.LastBuildInfo == 0;
				case vsBuildState.vsBuildStateInProgress: return false;
				case vsBuildState.vsBuildStateNotStarted: return false;
			}

			return false;
		}

		private bool buildCommand(bool waitForBuild)
		{
			EnvDTE.Command buildSolutionCommand = dte.Commands.Item(
				"{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 
				892);

			if (!buildSolutionCommand.IsAvailable)
				return false;

			object argIn = null;
			object argOut = null;
			dte.Commands.Raise(buildSolutionCommand.Guid, buildSolutionCommand.ID, ref argIn, ref argOut);

			EnvDTE.SolutionBuild solutionBuild = dte.Solution.SolutionBuild;
			// Polls every 100 ms on the calling thread until the build leaves the in-progress
			// state, with no timeout.
			if (waitForBuild)
				while(solutionBuild.BuildState == vsBuildState.vsBuildStateInProgress)
					Thread.Sleep(100);

			return true;
		}
	}
}
