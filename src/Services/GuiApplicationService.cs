/*
 * Adds one button to the 'Test With' project context menu for each configured test runner that has
 * an Application, and deletes those buttons on dispose. Buttons are added only once the component
 * has a site, since the command bar, DTE and output window services come from GetService. Clicking
 * a button starts that runner's application on the selected project's output assembly, under the
 * runtime version of this process.
 */
using EnvDTE;
using TortaTec.EnvDte;
using TortaTec.ManagedAddIns;
using TortaTec.ManagedAddIns.CommandBars;
using TortaTec.ManagedAddIns.Services;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using TestDriven.Configuration;

namespace TestDriven.Services {
	public class GuiApplicationService : Component {
		/// <summary>
		/// Holds only the buttons this instance added, so Dispose deletes those and no others.
		/// </summary>
		private IList commandBarButtons = new ArrayList();

		public override ISite Site {
			set {
				base.Site = value;
				// Setting the site to null adds nothing.
				if (Site != null) {
					addCommandBarButtons();
				}
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				removeCommandBarButtons();
			}
			base.Dispose(disposing);
		}

		private void removeCommandBarButtons() {
			foreach (ICommandBarButton button in commandBarButtons) {
				try {
					button.Delete(false);
				} catch (Exception e) {
					Trace.WriteLine(e);
				}
			}
		}

		private void addCommandBarButtons() {
			Trace.WriteLine("addCommandBarButtons");
			CommandBarsService commandBarsService = 
				(CommandBarsService) GetService(typeof(CommandBarsService));
			string commandBarPath = "Project and Solution Context Menus/Project/Test With";
			ICommandBar commandBar = commandBarsService.FindCommandBar(commandBarPath);
			if (commandBar == null) {
				Trace.WriteLine("Couldn't find command bar at '" + commandBarPath + "'");
				return;
			}
			
			// Deletes controls captioned 'NUnit GUI' before the new buttons are added.
			cleanControls(commandBar);
	
			TestDrivenConfiguration config = new TestDrivenConfiguration();
			foreach(TestRunnerInfo testRunner in config.TestRunners) {
				string application = testRunner.Application;
				// A runner without an Application gets no button. A failure for one runner is
				// traced, and the remaining runners still get theirs.
				if (application == null) {
					continue;
				}
				try {
					Image image = IconUtilities.GetImage(application);
					// Each button gets its own ApplicationRunner, so its click starts that
					// runner's application.
					ApplicationRunner launcher = new ApplicationRunner(this, application);
					EventHandler eventHandler = new EventHandler(launcher.ClickHandler);
					ICommandBarButton button = commandBarsService.AddButton(
							commandBar, testRunner.Name, image, false, eventHandler);
					commandBarButtons.Add(button);
				} catch(Exception e) {
					Trace.WriteLine(e);
				}
			}	
		}

		private class ApplicationRunner {
			private GuiApplicationService service;
			private string application;
			public ApplicationRunner(
					GuiApplicationService service, string application) {
				this.service = service;
				this.application = application;
			}

			public void ClickHandler(object source, EventArgs args) {
				service.startGuiApplication(application);
			}
		}

		private static void cleanControls(ICommandBar commandBar) {
			try {
				ICommandBarControls controls = commandBar.Controls;
				int controlCount = controls.Count;
				for (int i = 0; i < controlCount; ++i) {
					ICommandBarControl control = controls[i + 1];
					switch (control.Caption) {
						case "NUnit GUI":
							// For example, with controls A, 'NUnit GUI', B, the delete at i=1
							// moves B into that slot. The decrement makes the next pass test B at
							// i=1, and the count drops to 2.
							control.Delete(false);
							// The controls after it move up one place.
							i--;
							controlCount--;
							break;
					}
				}
			} catch(Exception e) {
				Trace.WriteLine(e);
			}
		}

		private void startGuiApplication(string application) {
			DTE dte = (DTE) GetService(typeof(DTE));
			OutputWindowService outputWindowService = 
				(OutputWindowService) GetService(typeof(OutputWindowService));
			Project project = ProjectUtils.SelectedProject(dte);
			if (project == null) {
				outputWindowService.TextWriter.WriteLine(
                    "Please select a project.");
				return;
			}
			// A null path ends the call without any message.
			string assemblyPath = ProjectUtils.GetAssemblyPath(project);
			if (assemblyPath == null) {
				return;
			}
			// The assembly path is quoted so a path with spaces stays one argument.
			ProcessStartInfo startInfo = new ProcessStartInfo(application, '"' + assemblyPath + '"');
			// This must be false for EnvironmentVariables to reach the new process.
			startInfo.UseShellExecute = false;
			string version = RuntimeEnvironment.GetSystemVersion();
			// ComPlus_Version selects the CLR version, so the started application loads the same
			// runtime version as this process.
			startInfo.EnvironmentVariables["ComPlus_Version"] = version;
			System.Diagnostics.Process.Start(startInfo);
		}
	}
}
