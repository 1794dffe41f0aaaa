/*
 * Handles an IDE command that aborts a running test run. Both methods fetch the test runner from
 * the component's services on each call. QueryStatus shows and enables the command only while
 * tests are running. Exec aborts only in that case, but marks the command handled every time.
 */
using System.ComponentModel;
using EnvDTE;
using TestDriven.Services.TestRunner;

namespace TestDriven.Services.Commands {
	/// <summary>
	/// Visible and enabled when a test is running, hidden if not.
	/// </summary>
	public class AbortCommandTarget : Component, IDTCommandTarget {
		public void QueryStatus(
			string CmdName,
			vsCommandStatusTextWanted NeededText,
			ref vsCommandStatus StatusOption,
			ref object CommandText
		) {
			VSTestRunner testRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
			if (testRunner.IsTesting)
				StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
			else
				StatusOption = vsCommandStatus.vsCommandStatusInvisible;
		}
		
		public void Exec(
			string CmdName,
			vsCommandExecOption ExecuteOption,
			ref object VariantIn,
			ref object VariantOut,
			ref bool handled
		) {
			VSTestRunner testRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
			if (testRunner.IsTesting)
				testRunner.Abort();
			handled = true;
		}
	}
}
