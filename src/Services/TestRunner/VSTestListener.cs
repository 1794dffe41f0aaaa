/*
 * Reports test-runner progress into Visual Studio through the status bar text, progress bar and
 * busy animation, and through the output window pane with task list entries for failed and skipped
 * tests. Setting Site fetches the DTE, output window service and runner from the container and
 * registers this listener with the runner. Counters work at two levels: per-suite counts are reset
 * in SuiteStarted and added into run totals in SuiteFinnished, and run totals are reset in
 * RunStarted and shown in RunFinnished. Each handler that touches the IDE catches and traces its
 * exceptions, so a UI failure is not thrown back into the runner.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using EnvDTE;
using TortaTec.ManagedAddIns.Services;
using TestDriven.TestRunner;
using System.Diagnostics;
using StackFrame = System.Diagnostics.StackFrame;

namespace TestDriven.Services.TestRunner
{
    public class VSTestListener : Component, IVSTestListener
    {
        /// <summary>
        /// Per-suite counters, reset in SuiteStarted and exposed through the read-only properties
        /// below.
        /// </summary>
        private int successCount = 0;
        private int failureCount = 0;
        private int skippedCount = 0;
        private int totalCount = 0;
        /// <summary>
        /// Holds the last TotalTests value reported by a TestEventArgs and is never reset, so it
        /// keeps the previous suite's value until the next test finishes.
        /// </summary>
        private int totalTests = 0;

        /// <summary>
        /// A description longer than this is rebuilt with a line break after the test name.
        /// </summary>
        private const int MAX_LINE_LENGTH = 120;

        private DTE dte;
        private OutputWindowService outputWindowService;
        private TextWriter output;

        private VSTestRunner vsTestRunner;

        /// <summary>
        /// Run-wide totals built up across suites; runSuiteCount counts only suites that finished
        /// at least one test.
        /// </summary>
        private int runSuiteCount;
        private int runSuccessCount;
        private int runFailureCount;
        private int runSkippedCount;

        public override ISite Site
        {
            get
            {
                return base.Site;
            }
            set
            {
                base.Site = value;

                // Services are resolved only when a real site is assigned; clearing Site leaves
                // the fields as they were. Registering with the runner comes last, after the
                // output writer is in place.
                if (value != null)
                {
                    dte = (DTE) GetService(typeof (DTE));

                    outputWindowService =
                        (OutputWindowService) GetService(typeof (OutputWindowService));
                    output = outputWindowService.TextWriter;

                    vsTestRunner = (VSTestRunner) GetService(typeof (VSTestRunner));
                    vsTestRunner.AddListener(this);
                }
            }
        }

        public void RunStarted(object sender, EventArgs e)
        {
            runSuiteCount = 0;
            runSuccessCount = 0;
            runFailureCount = 0;
            runSkippedCount = 0;
        }

        public void RunFinnished(object sender, EventArgs e)
        {
            try
            {
                // For example, runs of 3 passed, 1 failed and 0 skipped tests give "3 Passed, 1
                // Failed, 0 Skipped".
                string summary = String.Format("{0} Passed, {1} Failed, {2} Skipped",
                                               runSuccessCount, runFailureCount, runSkippedCount);
                dte.StatusBar.Text = summary;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public void Aborted(object sender, EventArgs e)
        {
        }

        public void Exception(object sender, UnhandledExceptionEventArgs e)
        {
        }

        public void SuiteStarted(object sender, EventArgs e)
        {
            try
            {
                totalCount = 0;
                successCount = 0;
                failureCount = 0;
                skippedCount = 0;

                dte.StatusBar.Text = "Testing Started";
                dte.StatusBar.Animate(true, vsStatusAnimation.vsStatusAnimationGeneral);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public void SuiteFinnished(object sender, EventArgs e)
        {
            try
            {
                // A suite that reported no tests still adds its zero counts but does not increase
                // runSuiteCount.
                if (totalCount > 0) runSuiteCount++;
                runFailureCount += failureCount;
                runSuccessCount += successCount;
                runSkippedCount += skippedCount;

                // Hides the progress bar that TestFinnished kept showing during the suite.
                dte.StatusBar.Progress(false, "", 0, 1);
                dte.StatusBar.Animate(false, vsStatusAnimation.vsStatusAnimationGeneral);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public void TestFinnished(object sender, TestEventArgs e)
        {
            try
            {
                totalCount++;
                totalTests = e.TotalTests;

				int AmountCompleted = totalCount;
				int Total = totalTests;

				Trace.WriteLine("AmountCompleted=" + AmountCompleted + ", Total=" + Total, "Progress");

				// Clamps the values for the progress bar: a TotalTests of 0 becomes 1, and 5
				// completed out of a reported 3 is shown as 3 of 3.
				if(Total<=0) Total = 1;
				if(AmountCompleted>Total) AmountCompleted = Total;

                dte.StatusBar.Progress(true, "testing", AmountCompleted, Total);
                // The checks run in order: not executed, then failure, then success. Each test
                // adds to at most one counter, and a test with none of the flags set only advances
                // totalCount.
                if (!e.IsExecuted)
                {
                    dte.StatusBar.Text = e.Name + " Not Executed";
                    skippedCount++;

                    string description =
                        "TestCase '" + e.Name + "' not executed: " + e.Message;
                    // For example, when the name plus message pass 120 characters, the text
                    // becomes "TestCase 'X'" and "not executed: ..." on two lines.
                    if (description.Length > MAX_LINE_LENGTH)
                        description = "TestCase '" + e.Name + "'\nnot executed: " + e.Message;
                    output.WriteLine(description);

                    if (e.StackTrace != null)
                        writeStackTrace(e.StackTrace, description, vsTaskPriority.vsTaskPriorityMedium);
                    output.WriteLine();

                    return;
                }

                if (e.IsFailure)
                {
                    dte.StatusBar.Text = e.Name + " Failure";
                    failureCount++;

                    string description = "TestCase '" + e.Name + "' failed: " + e.Message;
                    if (description.Length > MAX_LINE_LENGTH)
                        description = "TestCase '" + e.Name + "'\nfailed: " + e.Message;
                    output.WriteLine(description);

                    if (e.StackTrace != null)
                    {
                        writeStackTrace(e.StackTrace, description, vsTaskPriority.vsTaskPriorityHigh);
                        output.WriteLine();
                    }

                    return;
                }

                if (e.IsSuccess)
                {
                    dte.StatusBar.Text = e.Name + " Passed";
                    successCount++;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public int SuccessCount
        {
            get { return successCount; }
        }

        public int FailureCount
        {
            get { return failureCount; }
        }

        public int SkippedCount
        {
            get { return skippedCount; }
        }

        public int TotalCount
        {
            get { return totalCount; }
        }

        public int TotalTests
        {
            get { return totalTests; }
        }

        /// <summary>
        /// Writes each trace line to the output pane in Visual Studio format, indented by a tab.
        /// The first line that resolves to a StackFrame is written as a task item linked to its
        /// file and line, and later lines are written as plain text. The task item's description
        /// holds the test description followed by the full trace.
        /// </summary>
        private void writeStackTrace(string stackTrace, string description,
                                     vsTaskPriority taskPriority)
        {
            string exception = description + "\n" + stackTrace;

            StringReader stringReader = new StringReader(stackTrace);
            bool taskItemAdded = false;
            while (true)
            {
                string line = stringReader.ReadLine();
                if (line == null)
                {
                    break;
                }

                string vsStackFrame = "\t" + VSUtils.Provider.GetVisualStudioStackFrame(line);
                if (!taskItemAdded)
                {
                    StackFrame frame = VSUtils.Provider.GetStackFrame(line);
                    if (frame != null)
                    {
                        string fileName = frame.GetFileName();
                        int lineNumber = frame.GetFileLineNumber();
                        outputTaskItemStackTrace(
                            vsStackFrame, fileName, lineNumber, exception, taskPriority);
                        taskItemAdded = true;
                    }
                    else
                        output.WriteLine(vsStackFrame);
                }
                else
                    output.WriteLine(vsStackFrame);
            }
            // When no line resolves to a frame, a task item with no file or line is still added,
            // so the test appears in the task list.
            if (!taskItemAdded)
            {
                outputTaskItemStackTrace("", "", 0, exception, taskPriority);
                taskItemAdded = true;
            }
        }

        private void outputTaskItemStackTrace(
            string vsStackFrame, string fileName, int lineNumber, string exception, vsTaskPriority taskPriority)
        {
            // The arguments are the pane text, priority, subcategory "User", icon, file, line and
            // task description. The final true makes the task list refresh at once.
            outputWindowService.OutputWindowPane.OutputTaskItemString(
                vsStackFrame, taskPriority, "User", vsTaskIcon.vsTaskIconUser,
                fileName, lineNumber, exception,
                true);
            output.WriteLine();
        }

        public override object InitializeLifetimeService()
        {
            // Make sure Remoting objects live forever
            ILease l = (ILease)base.InitializeLifetimeService();
            // Lease settings can only be changed while the lease is still in its Initial state.
            if (l.CurrentState == LeaseState.Initial)
                l.InitialLeaseTime = TimeSpan.Zero;
            return l;
        }
    }
}
