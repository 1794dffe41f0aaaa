/*
 * Sends build output to an output window pane. The first time a given compiler error or warning
 * appears, it is listed as a task list entry; all other text is written as plain output. Tasks
 * count as the same when they have the same line number and description. BeginLogging must be
 * called before LogBuildTask, because BeginLogging creates the set of seen tasks. That set starts
 * with the task items already listed, so those are not added a second time.
 */
using System;
using System.Collections;
using EnvDTE;
using Microsoft.Build.Framework;

namespace TestDriven.Services.Build {
	/// <summary>
	/// Provides feedback to the host.
	/// </summary>
	internal class HostFeedback : IHostFeedback {
		private OutputWindowPane outputWindowPane;
		private TaskItems taskItems;
		private IDictionary uniqueTasks;
		
		/// <summary>
		/// Contructs a HostFeedback instance.
		/// </summary>
		/// <param name="outputWindowPane">Output window pane to which the builds are logged.</param>
		/// <param name="taskItems">Task items.</param>
		public HostFeedback(OutputWindowPane outputWindowPane, TaskItems taskItems) {
			this.outputWindowPane = outputWindowPane;
			this.taskItems = taskItems;
		}
		
		public void BeginLogging() {
			outputWindowPane.Clear();
			outputWindowPane.Activate();
			resetUniqueTasks();
		}
		
		private void resetUniqueTasks() {
			uniqueTasks = new Hashtable();
			foreach (TaskItem taskItem in taskItems) {
				try {
					// A task item whose Description or Line getter throws NotImplementedException
					// is left out of the seen set.
					addBuildTask(taskItem.Description, taskItem.Line);
				} catch (NotImplementedException) {
				}
			}
		}
		
		public void LogBuildTask(string text, BuildTask buildTask) {
			// A repeat with the same line and description is written as plain text only.
			if (!addBuildTask(buildTask.Description, buildTask.Line)) {
				outputWindowPane.OutputString(text);
			} else {
				outputWindowPane.OutputTaskItemString(
					text,
					toTaskPriority(buildTask.Type),
					"BuildCompile",
					vsTaskIcon.vsTaskIconCompile,
					buildTask.File,
					buildTask.Line,
					buildTask.Description,
					true);
			}
		}
		
		private static vsTaskPriority toTaskPriority(string type) {
			switch (type) {
			case "warning":
				return vsTaskPriority.vsTaskPriorityMedium;
			case "error":
				return vsTaskPriority.vsTaskPriorityHigh;
			default:
				// Any type other than warning or error throws; BuildTask's pattern only captures
				// those two.
				throw new ApplicationException("Unknown build task type '" + type + "'");
			}
		}
		
		public void LogTextMessage(string text) {
			outputWindowPane.OutputString(text);
		}
		
		private bool addBuildTask(string description, int line) {
			string key = line + "#" + description;
			if (uniqueTasks[key] != null)
				return false;
			uniqueTasks[key] = key;
			return true;
		}
	}
}
