/*
 * Runs unit tests for the active Visual Studio selection on a worker thread and writes progress
 * and results to the Output window. Start picks an ITestRunner by name and hands execute to
 * ThreadRunner, which raises the run-started, aborted or exception, and run-finished events around
 * it. execute saves documents, finds the test targets, builds them when the runner needs it, then
 * passes each target's assembly to executeTests and totals the results. executeTests calls the
 * runner with a TestListener, which counts results and forwards each one as a TestFinnished event,
 * and an AddinTraceListener, which routes runner output to the pane. Site must be set first,
 * because it fetches the services and creates the ThreadRunner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Threading;

using EnvDTE;

using TortaTec.ManagedAddIns.Services;
using TortaTec.Remoting;

using TestDriven.Services;
using TestDriven.Services.Build;
using TestDriven.Services.TestRunner;
using TestDriven.TestRunner.Framework;

using Thread = System.Threading.Thread;
using ThreadStart = System.Threading.ThreadStart;

namespace TestDriven.Services.TestRunner
{
	public class VSTestRunner : Component
	{
		#region Fields

		private EnvDTE.DTE dte;
		private TextWriter output;
		private TestRunnersService testRunnersService;
		private TestTargetService testTargetService;
		private SolutionBuilderService solutionBuilderService;
		private OutputWindowService outputWindowService;
		private ThreadRunner threadRunner;
		/// <summary>
		/// Set by Start only when it is given a non-empty name, so a later Start with null or empty
		/// reuses it; stays null until a runner is chosen, and GetTestRunner may itself return
		/// null.
		/// </summary>
		private ITestRunner runner;
		/// <summary>
		/// Chosen per Start; when true, execute reuses the previous targets instead of deriving
		/// them from the active window.
		/// </summary>
		private bool runLastTargets;
		/// <summary>
		/// Backing delegates for the internal events below, also filled directly by AddListener.
		/// </summary>
		private event EventHandler SuiteStartedEvent;
		private event EventHandler SuiteFinnishedEvent;
		private event EventHandler RunStartedEvent;
		private event EventHandler RunFinnishedEvent;
		private event EventHandler AbortedEvent;
		private event UnhandledExceptionEventHandler ExceptionEvent;
		private event TestEventHandler TestFinnishedEvent;

		#endregion

		#region Properties

		public override ISite Site
		{
			get { return base.Site; }
			// Resolves every service this class uses from the site container, so Start, Abort and
			// IsTesting need a non-null Site first.
			set 
			{
				base.Site = value;

				if (value != null)
				{
					this.dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
					this.outputWindowService = (OutputWindowService)GetService(typeof(OutputWindowService));
					this.output = this.outputWindowService.TextWriter;
					this.testRunnersService = (TestRunnersService)GetService(typeof(TestRunnersService));
					this.testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
					this.solutionBuilderService = (SolutionBuilderService) GetService(typeof(SolutionBuilderService));
					this.threadRunner = new ThreadRunner(this);
				}
			}
		}

		#endregion

		#region Runner methods

		public void Start(string testRunner, bool runLastTargets)
		{
			if (testRunner != null && testRunner.Length > 0)
				this.runner = this.testRunnersService.GetTestRunner(testRunner);

			this.runLastTargets = runLastTargets;

			// The run happens on a new thread, so Start returns before any test executes.
			ExecuteRunner executeRunner = new ExecuteRunner(this);
			threadRunner.Start(new ThreadStart(executeRunner.Run));
		}

		/// <summary>
		/// Runs on the worker thread; each early return still ends in ThreadRunner.Run raising
		/// RunFinnished.
		/// </summary>
		private void execute()
		{
			this.outputWindowService.OutputWindowPane.Clear();
			this.outputWindowService.BringOutputWindowToFront();

			// Saving first means the build and the tests see the editor's current text;
			// File.SaveAll is added only when the runner asks for it.
			DocumentUtilities.SaveDocuments(dte);

			if (this.SaveAllRequired())
				dte.ExecuteCommand("File.SaveAll", "");

			TestTarget[] testTargets;

			if (this.runLastTargets)
				testTargets = this.testTargetService.FindLastTestTargets();
			else
			{
				vsWindowType vsWindowType = this.dte.ActiveWindow.Type;
				testTargets = this.testTargetService.FindTestTargets(vsWindowType);
			}

			// Stays null when no build happens, so every assembly path then comes from the target
			// itself.
			IDictionary assemblyDictionary = null;

			if (this.BuildRequired())
			{
				// Global build properties together with a DTE version other than the one checked
				// here print an explanation and stop before building anything.
				if (BuildGlobalProperties != null && dte.Version != "8.0")
				{
					outputWindowService.OutputWindowPane.OutputString("The MSBee test runner allows unit tests to be built and executed\r\nusing .NET 1.1 from Visual Studio 2005.");
					outputWindowService.OutputWindowPane.Activate();
					return;
				}

				// The build fills this map, and the loop below reads it by project name; a failed
				// build ends the run with no tests executed.
				assemblyDictionary = new Hashtable();
				if (!solutionBuilderService.BuildTestTargets(testTargets, this.BuildGlobalProperties, assemblyDictionary))
					return;
			}

			int successCount = 0;
			int failureCount = 0;
			int notExecutedCount = 0;

			DateTime start = DateTime.Now;

			this.outputWindowService.OutputWindowPane.Activate();

			if (testTargets == null)
			{
				this.output.WriteLine("Couldn't find test targets.");
				return;
			}

			foreach (TestTarget testTarget in testTargets)
			{
				Project project = testTarget.GetParentProject();
				string assemblyPath = null;

				// Built output wins over the target's own assembly path, which is only the
				// fallback.
				if (assemblyDictionary != null && assemblyDictionary.Count > 0 && project != null)
					assemblyPath = (string) assemblyDictionary[project.Name];

				if (assemblyPath == null)
					assemblyPath = testTarget.GetAssemblyPath();

				// A target with no assembly is reported and skipped without being counted in any
				// total.
				if (assemblyPath == null)
				{
					string testUrl = testTarget.FindUrl();

					if (testUrl != null)
						this.output.WriteLine("Can't execute tests in 'Web Site' application.");
					else
					{
						string projectName = project != null ? project.Name : "Unknown";
						if (project != null) this.output.WriteLine("Can't find assembly for project '" + projectName + "'.");
					}
					continue;
				}

				string testPath = testTarget.Cref;

				// A null result means nothing ran, and it is counted as skipped; a result that is
				// neither success nor failure is not counted.
				TestRunResult result = this.executeTests(project, assemblyPath, testPath);

				if (result != null)
				{
					if (result.IsSuccess)
						successCount++;
					else if (result.IsFailure)
						failureCount++;
				}
				else notExecutedCount++;
			}

			int totalCount = successCount + failureCount + notExecutedCount;
			// The suite summary appears only for more than one counted target, e.g. 2 passed and 1
			// failed gives 3 and prints it; a single target relies on its own per-assembly line.
			if (totalCount > 1)
			{
				this.output.WriteLine();

				DateTime finnished = DateTime.Now;
				TimeSpan totalTime = finnished - start;

				string message = string.Format(
					@"========== Test Suite(s): {0} passed, {1} failed, {2} skipped, took {3:F2} seconds ==========",
					successCount,
					failureCount,
					notExecutedCount,
					totalTime.TotalSeconds);
				output.WriteLine(message);
			}

			this.outputWindowService.OutputWindowPane.Activate();
		}

		/// <summary>
		/// Looks up a runner by name without touching this.runner; a runner that gives no
		/// ITestRunnerInfo, including null, is treated as needing a build.
		/// </summary>
		internal bool BuildRequired(string testRunnerName)
		{
			ITestRunner testRunner = this.testRunnersService.GetTestRunner(testRunnerName);

			if (testRunner is ITestRunnerInfo)
			{
				ITestRunnerInfo testRunnerInfo = (ITestRunnerInfo)testRunner;
				return testRunnerInfo.BuildRequired;
			}
			else
				return true;
		}

		/// <summary>
		/// Same rule applied to the current runner, so with no runner chosen a build is assumed.
		/// </summary>
		internal bool BuildRequired()
		{
			ITestRunner testRunner = this.runner;

			if (testRunner is ITestRunnerInfo)
			{
				ITestRunnerInfo testRunnerInfo = (ITestRunnerInfo)testRunner;
				return testRunnerInfo.BuildRequired;
			}
			else
				return true;
		}

		/// <summary>
		/// Defaults to false, so File.SaveAll runs only when the runner asks for it.
		/// </summary>
		internal bool SaveAllRequired() 
		{
			ITestRunnerInfo testRunnerInfo = this.runner as ITestRunnerInfo;

			if (testRunnerInfo != null)
				return testRunnerInfo.SaveAllRequired;
			else
				return false;
		}

		/// <summary>
		/// A non-null value both triggers the version check in execute and is passed to the build.
		/// </summary>
		internal IDictionary BuildGlobalProperties
		{
			get
			{
				ITestRunnerInfo testRunnerInfo = this.runner as ITestRunnerInfo;

				if (testRunnerInfo != null)
					return testRunnerInfo.BuildGlobalProperties;
				else
					return null;
			}
		}

		/// <summary>
		/// Aborting the thread raises ThreadAbortException inside the running test code;
		/// executeTests reports it and ThreadRunner.Run turns it into the Aborted event. Any
		/// failure here is only traced.
		/// </summary>
		public void Abort()
		{
			try
			{
				Trace.WriteLine("Start VSTestRunner.Abort");

				// lock(this) takes the same monitor that the Synchronized event accessors below
				// use.
				lock(this)
				{
					threadRunner.Abort();

					if (this.runner != null)
						this.runner.Abort();
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception, "VSTestRunner.Abort");
			}
			finally
			{
				Trace.WriteLine("End VSTestRunner.Abort");
			}
		}

		public bool IsTesting
		{
			// True only while the worker thread is alive; ThreadRunner.Run clears the thread in
			// its finally block.
			get { return threadRunner.IsRunning(); }
		}

		#endregion

		#region Events

		protected void OnRunStarted()
		{
			// The runner is notified before the subscribers, on the worker thread.
			ITestRunnerListener runnerListener = this.runner as ITestRunnerListener;

			if (runnerListener != null)
				runnerListener.RunStarted(this, EventArgs.Empty);

			if (RunStartedEvent != null)
				RunStartedEvent(this, EventArgs.Empty);
		}

		protected void OnRunFinnished()
		{
			ITestRunnerListener runnerListener = this.runner as ITestRunnerListener;

			if (runnerListener != null)
				runnerListener.RunFinnished(this, EventArgs.Empty);

			if (RunFinnishedEvent != null)
				RunFinnishedEvent(this, EventArgs.Empty);
		}

		protected void OnSuiteStarted()
		{
			if (SuiteStartedEvent != null)
				SuiteStartedEvent(this, EventArgs.Empty);
		}

		protected void OnSuiteFinnished()
		{
			if (SuiteFinnishedEvent != null)
				SuiteFinnishedEvent(this, EventArgs.Empty);
		}

		protected void OnAborted()
		{
			if (AbortedEvent != null)
				AbortedEvent(this, EventArgs.Empty);
		}

		protected void OnException(Exception ex)
		{
			// The exception is passed on with IsTerminating set to false.
			UnhandledExceptionEventArgs e = new UnhandledExceptionEventArgs(ex, false);

			if (ExceptionEvent != null)
				ExceptionEvent(this, e);
		}

		protected void OnTestFinnished(TestEventArgs e)
		{
			if (TestFinnishedEvent != null)
				TestFinnishedEvent(this, e);
		}

		internal event EventHandler SuiteStarted
		{
			// Synchronized instance accessors lock on this object.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { SuiteStartedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { SuiteStartedEvent -= value; }
		}

		internal event EventHandler SuiteFinnished
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { SuiteFinnishedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { SuiteFinnishedEvent -= value; }
		}

		internal event EventHandler RunStarted
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { RunStartedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { RunStartedEvent -= value; }
		}

		internal event EventHandler RunFinnished
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { RunFinnishedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { RunFinnishedEvent -= value; }
		}

		internal event EventHandler Aborted
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { AbortedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { AbortedEvent -= value; }
		}

		internal event UnhandledExceptionEventHandler Exception
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { ExceptionEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { ExceptionEvent -= value; }
		}

		internal event TestEventHandler TestFinnished
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { TestFinnishedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { TestFinnishedEvent -= value; }
		}

		public void AddListener(IVSTestListener listener)
		{
			this.SuiteStartedEvent += new EventHandler(listener.SuiteStarted);
			this.SuiteFinnishedEvent += new EventHandler(listener.SuiteFinnished);
			this.RunStartedEvent += new EventHandler(listener.RunStarted);
			this.RunFinnishedEvent += new EventHandler(listener.RunFinnished);
			this.AbortedEvent += new EventHandler(listener.Aborted);
			this.ExceptionEvent += new UnhandledExceptionEventHandler(listener.Exception);
			this.TestFinnishedEvent += new TestEventHandler(listener.TestFinnished);
		}

		public void RemoveListener(IVSTestListener listener)
		{
			// Removal works because delegates compare equal by target and method, so the same
			// listener instance must be passed that was added.
			this.SuiteStartedEvent -= new EventHandler(listener.SuiteStarted);
			this.SuiteFinnishedEvent -= new EventHandler(listener.SuiteFinnished);
			this.RunStartedEvent -= new EventHandler(listener.RunStarted);
			this.RunFinnishedEvent -= new EventHandler(listener.RunFinnished);
			this.AbortedEvent -= new EventHandler(listener.Aborted);
			this.ExceptionEvent -= new UnhandledExceptionEventHandler(listener.Exception);
			this.TestFinnishedEvent -= new TestEventHandler(listener.TestFinnished);
		}

		#endregion

		#region Helper classes

		/// <summary>
		/// Supplies ThreadRunner with a ThreadStart that calls execute on the owning VSTestRunner.
		/// </summary>
		private class ExecuteRunner
		{
			private VSTestRunner testRunner;

			public ExecuteRunner(VSTestRunner testRunner)
			{
				this.testRunner = testRunner;
			}

			public void Run()
			{
				testRunner.execute();
			}
		}
		
		/// <summary>
		/// Tracks at most one worker thread in a field; a new Start replaces the reference.
		/// </summary>
		private class ThreadRunner
		{
			#region Fields
			
			private Thread thread;
			private ThreadStart threadStart;

			private VSTestRunner vsTestRunner;
			
			#endregion
			
			#region Construction
			
			public ThreadRunner(VSTestRunner vsTestRunner)
			{
				this.vsTestRunner = vsTestRunner;
			}
			
			#endregion
			
			#region Delegate methods
			
			public void Start(ThreadStart threadStart)
			{
				this.threadStart = threadStart;

				this.Start();
			}

			#endregion
			
			#region Helper methods
			
			private void Start()
			{
				thread = new Thread(new ThreadStart(Run));
				thread.Start();
			}

			public bool IsRunning()
			{
				return thread != null && thread.IsAlive;
			}

			public void Abort()
			{
				if (thread != null)
					thread.Abort();
			}

			/// <summary>
			/// DynamicInvoke wraps any exception thrown by the target in a
			/// TargetInvocationException, so the inner exception decides between Aborted and
			/// Exception. The runtime raises a thread abort again after the catch and finally
			/// blocks, so the thread still ends. finally clears the thread and always raises
			/// RunFinnished, even after an abort or a failure.
			/// </summary>
			private void Run()
			{
				try
				{
					vsTestRunner.OnRunStarted();

					threadStart.DynamicInvoke(new object[0]);
				}
				catch (TargetInvocationException exception)
				{
					Exception targetException = exception.InnerException;
					if (targetException is ThreadAbortException)
						vsTestRunner.OnAborted();
					else
					{
						Trace.WriteLine(exception);
						vsTestRunner.OnException(targetException);
					}
				}
				finally
				{
					thread = null;
					vsTestRunner.OnRunFinnished();
				}
			}

			#endregion
		}

		/// <summary>
		/// Lives for one executeTests call; its counts decide whether the result is kept and
		/// whether it is marked failed.
		/// </summary>
		private class TestListener : DisposableByRefObject, ITestListener
		{
			private VSTestRunner vsTestRunner;
			private int successCount = 0;
			private int failureCount = 0;
			private int skippedCount = 0;

			public TestListener(VSTestRunner vsTestRunner)
			{
				this.vsTestRunner = vsTestRunner;
			}

			public void TestFinished(TestResultSummary summary)
			{
				try
				{
					// A test that did not execute counts as skipped even if it is flagged as a
					// failure; an executed test that is neither failure nor success is not
					// counted.
					if (!summary.IsExecuted)
						this.skippedCount++;
					else if (summary.IsFailure)
						this.failureCount++;
					else if (summary.IsSuccess)
						this.successCount++;

					TestEventArgs e = new TestEventArgs();
					e.IsExecuted = summary.IsExecuted;
					e.IsFailure = summary.IsFailure;
					e.IsSuccess = summary.IsSuccess;
					e.Message = summary.Message;
					e.Name = summary.Name;
					e.StackTrace = summary.StackTrace;
					e.TestRunner = summary.TestRunner;
					e.TotalTests = summary.TotalTests;

					this.vsTestRunner.OnTestFinnished(e);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
				
				Trace.WriteLine(summary.Name, "TestFinished");
			}

			public int SuccessCount
			{
				get { return this.successCount; }
			}

			public int FailureCount
			{
				get { return this.failureCount; }
			}

			public int SkippedCount
			{
				get { return this.skippedCount; }
			}
		}

		/// <summary>
		/// With isActive false, only INFO text reaches the pane, e.g. ("x","WARN") prints nothing
		/// and ("x","INFO") prints "x"; with isActive true, ("x","WARN") prints "WARN: x".
		/// </summary>
		private class AddinTraceListener : DisposableByRefObject, ITraceListener
		{
			private OutputWindowService outputWindowService;
			private bool isActive;

			public AddinTraceListener(OutputWindowService outputWindowService, bool isActive)
			{
				this.outputWindowService = outputWindowService;
				this.isActive = isActive;
			}

			public void Write(string text)
			{
				if (isActive)
					this.outputWindowService.TextWriter.Write(text);
			}

			public void WriteLine(string text)
			{
				if (isActive)
					this.outputWindowService.TextWriter.WriteLine(text);
			}

			public void Write(string text, string category)
			{
				// We don't prefix info text since it would break test listing.
				if (category == "INFO")
					this.outputWindowService.TextWriter.Write(text);
				else
				{
					if (isActive)
						this.outputWindowService.TextWriter.Write(category + ": " + text);
				}
			}

			public void WriteLine(string text, string category)
			{
				// We don't prefix info text since it would break test listing.
				if (category == "INFO")
					this.outputWindowService.TextWriter.WriteLine(text);
				else
				{
					if (isActive)
						this.outputWindowService.TextWriter.WriteLine(category + ": " + text);
				}
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Executes the tests in the given assembly.
		/// </summary>
		/// <param name="project">The project that the test is in (used for
		/// looking up assemblies).</param>
		/// <param name="assemblyPath">The assembly containing the tests</param>
		/// <param name="testPath">Fully qualified name of the type to be tested,
		/// or null to test the entire assembly.</param>
		/// <returns>Result or null if no tests where executed</returns>
		private TestRunResult executeTests(Project project, string assemblyPath, string testPath)
		{
			TestRunResult result;

			string fileName = Path.GetFileName(assemblyPath);

			try
			{
				// Runs before the existence checks, so an .exe target first loses any same-named
				// .dll beside it.
				this.deleteDllIfExeWithSamePath(assemblyPath);

				// Existence and assembly checks apply only when the runner needs a build;
				// otherwise the path goes to the runner unchecked.
				if (this.BuildRequired() && !File.Exists(assemblyPath))
				{
					output.WriteLine(fileName + " doesn't exist.");
					output.WriteLine("Please ensure that the project has been compiled.");
					result = null;
				}
				else if (this.BuildRequired() && !TortaTec.EnvDte.ProjectUtils.IsAssembly(assemblyPath))
				{
					output.WriteLine(fileName + " isn't a .NET assembly.");
					result = null;
				}
				else
				{
					output.WriteLine("------ Test started: Assembly: " + fileName + " ------");
					output.WriteLine();

					// Runner trace output is shown only when a single test path is targeted rather
					// than a whole assembly.
					bool isTestTargetTestSuite = testPath != null;

					AddinTraceListener traceListener = new AddinTraceListener(this.outputWindowService, isTestTargetTestSuite);
					TestListener listener = new TestListener(this);

					try
					{
						OnSuiteStarted();

						DateTime start = DateTime.Now;
						// Runners that care about the project receive it just before Run.
						IProjectTestRunner projectTestRunner = runner as IProjectTestRunner;
						if (projectTestRunner != null) projectTestRunner.CurrentProject = project;
						result = runner.Run(listener, traceListener, assemblyPath, testPath);
						if (result != null)
						{
							// Any failed test reported to the listener overrides the runner's own
							// flags and marks the result failed.
							if (listener.FailureCount > 0)
							{
								result.IsFailure = true;
								result.IsSuccess = false;
								result.IsExecuted = true;
							}
							int testsExecuted = listener.SuccessCount + listener.FailureCount + listener.SkippedCount;
							// If no test reached the listener, e.g. 0 + 0 + 0, the result is
							// dropped and execute counts the assembly as skipped.
							if (testsExecuted == 0) result = null;
						}
						DateTime finnished = DateTime.Now;
						TimeSpan totalTime = finnished - start;

						if (result != null)
						{
							string message = string.Format(
								@"{0} passed, {1} failed, {2} skipped, took {3:F2} seconds.",
								listener.SuccessCount,
								listener.FailureCount,
								listener.SkippedCount,
								totalTime.TotalSeconds);
							output.WriteLine();
							output.WriteLine(message);
						}
					}
					catch (System.Threading.ThreadAbortException)
					{
						this.output.WriteLine();
						this.output.WriteLine("Test(s) Aborted");
						dte.StatusBar.Text = "Test(s) Aborted";
						throw;
					}
					finally
					{
						OnSuiteFinnished();

						listener.Dispose();
						traceListener.Dispose();
					}
				}
			}
			catch (SocketException serverException)
			{
				output.WriteLine(serverException.Message);
				result = null;
			}
			catch (RemotingException serverException)
			{
				output.WriteLine(serverException.Message);
				result = null;
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
				if (!(exception is ThreadAbortException))
					output.WriteLine(exception.Message);
				result = null;
			}

			// Two blank lines separate one assembly's output from the next.
			output.WriteLine();	output.WriteLine();

			return result;
		}

		private void deleteDllIfExeWithSamePath(string assemblyPath)
		{
			// The comparison ignores case, e.g. "bin\App.EXE" checks for "bin\App.dll"; a failed
			// delete is written to the pane and the test still runs.
			if (Path.GetExtension(assemblyPath).ToLower() != ".exe")
				return;

			string dllAssemblyPath = Path.ChangeExtension(assemblyPath, "dll");
			if (!File.Exists(dllAssemblyPath)) return;

			try
			{
				output.WriteLine("Deleting old DLL file '" + dllAssemblyPath + "'");
				File.Delete(dllAssemblyPath);
			}
			catch (Exception exception)
			{
				output.WriteLine(exception.Message);
			}
		}

		#endregion

	}
}
