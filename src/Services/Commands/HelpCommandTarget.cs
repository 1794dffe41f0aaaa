/*
 * Implements a command that opens a help page in a new Visual Studio browser window through
 * ItemOperations.Navigate. Any failure, including a missing DTE service, is written to debug
 * output and swallowed. Both methods are explicit interface implementations, so they can only be
 * called through IDTCommandTarget.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using EnvDTE;

namespace TestDriven.Services.Commands
{
	public class HelpCommandTarget : Component, EnvDTE.IDTCommandTarget
	{
		void IDTCommandTarget.Exec(
			string CmdName, 
			vsCommandExecOption ExecuteOption, 
			ref object VariantIn, 
			ref object VariantOut, 
			ref bool handled)
		{
			try
			{
				string url = "http://www.addin-help.example/addinhelp.htm";
				EnvDTE.DTE dte = (EnvDTE.DTE) base.GetService(typeof(EnvDTE.DTE));
				dte.ItemOperations.Navigate(url, vsNavigateOptions.vsNavigateOptionsNewWindow);
			}
			catch(Exception ex)
			{
				Debug.WriteLine(ex);
			}
		}

		void IDTCommandTarget.QueryStatus(
			string CmdName, 
			vsCommandStatusTextWanted NeededText, 
			ref vsCommandStatus StatusOption, 
			ref object CommandText)
		{
			StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}
	}
}
