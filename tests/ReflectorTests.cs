/*
 * Tests the assembly browser command, its setup wizard and the download helper. XDG_CONFIG_HOME
 * points at a temp folder, so ApplicationData, and with it Folder, is private to each test. The
 * constructor adds a trace listener that writes to a StringWriter, and the tests search that text
 * for messages; Dispose restores the variable, removes the listener and deletes the folder. Wizard
 * runs the command on an STA thread while a WinForms timer feeds steps to the wizard form. The
 * download tests route web requests to a local DownloadServer through WebRequest.DefaultWebProxy
 * and restore the previous proxy in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TestDriven.Services.Reflector;
using Xunit;

namespace TestDriven.Tests
{
	/// <summary>
	/// Jobs 9 and 10: the assembly browser command and its wizard, with the per-user folder in a
	/// temp folder (XDG_CONFIG_HOME is Mono's ApplicationData).
	/// </summary>
	public class ReflectorTests : IDisposable
	{
		private readonly string appData = Path.Combine(Path.GetTempPath(), "appdata-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The previous value is read as a field initialiser, before the constructor overwrites it,
		/// so Dispose can put it back.
		/// </summary>
		private readonly string oldAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		private readonly StringWriter trace = new StringWriter();
		private readonly TraceListener listener;

		public ReflectorTests()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
			listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
		}

		public void Dispose()
		{
			Trace.Listeners.Remove(listener);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldAppData);
			if (Directory.Exists(appData))
				Directory.Delete(appData, true);
		}

		private string Folder
		{
			// Resolved through ApplicationData, so the path follows the XDG_CONFIG_HOME value set
			// in the constructor.
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaTec", "TestDriven.NET 2.0", "Reflector"); }
		}

		private string[] AssemblyManager()
		{
			string[] cfg = File.ReadAllLines(Path.Combine(Folder, "Reflector.cfg"));
			// Returns the lines after the [AssemblyManager] header up to the first empty line. If
			// the header is missing, SkipWhile consumes every line and the result is empty.
			return cfg.SkipWhile(line => line != "[AssemblyManager]").Skip(1).TakeWhile(line => line.Length > 0).ToArray();
		}

		/// <summary>Runs the browser command; kills the browser it started.</summary>
		private static void Reflector(Session session)
		{
			session.Exec("Reflector");
			// The service keeps the started process in a private field, so reflection reads it.
			// The null and HasExited checks cover a run that started nothing or a browser that has
			// already quit.
			Process process = (Process) typeof(ReflectorService).GetField("process", BindingFlags.NonPublic | BindingFlags.Instance)
				.GetValue(session.GetService<ReflectorService>());
			if (process != null && !process.HasExited)
				process.Kill();
		}

		[Fact]
		public void BrowserOpensSelectedReferencesAndStackFrame()
		{
			Directory.CreateDirectory(Folder);
			// The executable is the assembly that holds Reflector.RemoteController, copied into
			// Folder so the command finds a browser already in place.
			File.Copy(typeof(global::Reflector.RemoteController).Assembly.Location, Path.Combine(Folder, "Reflector.exe"));
			using (Session session = new Session())
			{
				session.Studio.SelectItems(@"Calculator.Tests\References\nunit.framework");
				Reflector(session);
				string[] assemblies = AssemblyManager();
				Assert.Equal(8, assemblies.Length);
				// The selected reference is expected at index 7, the last of the 8 entries, quoted
				// and resolved to the solution's lib folder.
				Assert.Equal("\"" + Path.Combine(session.SolutionDir, "lib", "nunit.framework.dll") + "\"", assemblies[7]);
				Assert.Contains("Couldn't open Reflector window", trace.ToString());

				session.Exec("Build");
				string module = Path.Combine(session.SolutionDir, "Calculator", "bin", "Debug", "Calculator.dll");
				// Simulates a call-stack frame in Calculator.Add, so the command opens that
				// method; the trace then shows its module and its documentation-ID cref.
				session.Studio.ShowCallStack(module, "Sample.Calculator.Add", "Sample.Calculator", "a", "b");
				Reflector(session);
				Assert.Contains("AssemblyFile: " + module, trace.ToString());
				Assert.Contains("Cref: M:Sample.Calculator.Add(System.Int32,System.Int32)", trace.ToString());
			}
		}

		/// <summary>Runs the browser command on an STA thread while a timer drives the wizard, one step per tick until a step returns true.</summary>
		private static void Wizard(Session session, params Func<Form, bool>[] steps)
		{
			// Carries any exception from the STA thread back to the caller, which rethrows it
			// after Join.
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				// step is the index of the next step to try. ticks counts only the ticks after the
				// form has appeared and is capped at 300, about 30 seconds at 100 ms per tick.
				int step = 0, ticks = 0;
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
				timer.Tick += delegate
				{
					// Ticks that happen before the wizard form opens return early and do not count
					// toward the timeout.
					Form form = Application.OpenForms.OfType<GetReflectorWizardForm>().FirstOrDefault();
					if (form == null)
						return;
					try
					{
						if (++ticks > 300)
							throw new TimeoutException("The wizard didn't finish");
						// A step that returns false is retried on the next tick. Once all steps
						// have returned true, later ticks only count.
						if (step < steps.Length && steps[step](form))
							step++;
					}
					catch (Exception e)
					{
						error = e;
						// Closing the form lets the command return, so the thread does not wait
						// for the wizard to time out.
						form.Close();
					}
				};
				timer.Start();
				try { Reflector(session); }
				catch (Exception e) { error = e; }
				timer.Dispose();
			});
			// WinForms UI code needs a single-threaded apartment, so the apartment state is set
			// before the thread starts.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			// Rethrowing on the test thread turns a timeout or a failed step into a failed test.
			if (error != null)
				throw error;
		}

		private static T Find<T>(Form form, string name) where T : Control
		{
			// Searches child controls recursively and takes the first match. A name that is not
			// found throws IndexOutOfRangeException.
			return (T) form.Controls.Find(name, true)[0];
		}

		private static bool Click(Form form, string name)
		{
			// Returns true so that a step ending in a click counts as done.
			Find<Button>(form, name).PerformClick();
			return true;
		}

		[Fact]
		public void WizardCancelsCopiesLocalBrowserOrDownloadsIt()
		{
			string exe = typeof(global::Reflector.RemoteController).Assembly.Location;
			using (Session session = new Session())
			{
				// Cancelling leaves no executable in Folder, and the command traces that it
				// couldn't start.
				Wizard(session, form => Click(form, "btnCancel"));
				Assert.False(File.Exists(Path.Combine(Folder, "Reflector.exe")));
				Assert.Contains("Couldn't start Reflector", trace.ToString());

				string error = null;
				Wizard(session, form =>
				{
					Find<RadioButton>(form, "radLocationLocal").Checked = true;
					// The first path names a file that is not there, so Next is expected to be
					// refused with an error. The step then switches to the real executable and
					// clicks Next again.
					Find<TextBox>(form, "txtLocalReflectorLocation").Text = Path.Combine(appData, "Reflector.exe");
					Click(form, "btnNext");
					// The error provider is private to the form, so reflection reads the message
					// it set on the text box.
					error = ((ErrorProvider) typeof(GetReflectorWizardForm).GetField("errorProvider", BindingFlags.NonPublic | BindingFlags.Instance)
						.GetValue(form)).GetError(Find<TextBox>(form, "txtLocalReflectorLocation"));
					Find<TextBox>(form, "txtLocalReflectorLocation").Text = exe;
					return Click(form, "btnNext");
				}, form => Click(form, "btnNext"));
				Assert.Equal("Specify a valid path to Reflector.exe", error);
				Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(Folder, "Reflector.exe")));
				// After the wizard copies the local file, the config's assembly list holds 7
				// entries.
				Assert.Equal(7, AssemblyManager().Length);

				File.Delete(Path.Combine(Folder, "Reflector.exe"));
				string output = null;
				IWebProxy proxy = WebRequest.DefaultWebProxy;
				using (DownloadServer.Server server = new DownloadServer.Server(0))
				{
					// This proxy sends the wizard's download request to the local server.
					WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
					try
					{
						Wizard(session, form => Click(form, "btnNext"), form =>
						{
							output = Find<RichTextBox>(form, "rtbDownloadOutput").Text;
							// The && short-circuit clicks Next only once it is enabled. Until then
							// the step returns false and is retried on the next tick.
							return Find<Button>(form, "btnNext").Enabled && Click(form, "btnNext");
						});
					}
					finally
					{
						WebRequest.DefaultWebProxy = proxy;
					}
				}
				Assert.Contains("Extracting Reflector.exe from zip file... completed", output);
				Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(Folder, "Reflector.exe")));
			}
		}

		/// <summary>Downloads on a thread of its own; fails when the download doesn't end.</summary>
		private static byte[] Download(WebDownload webDownload, string url, DownloadProgressHandler progress, DownloadExceptionHandler failed)
		{
			// data starts as an empty array rather than null, so the Assert.Null checks below see
			// Download's own return value.
			byte[] data = new byte[0];
			// A background thread cannot keep the process alive if the download hangs past the
			// 10-second Join.
			Thread thread = new Thread(() => data = webDownload.Download(url, progress, failed)) { IsBackground = true };
			thread.Start();
			Assert.True(thread.Join(10000), "The download didn't end");
			return data;
		}

		[Fact]
		public void DownloadEndsWithNoDataWhenItFailsOrIsCancelled()
		{
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			using (DownloadServer.Server server = new DownloadServer.Server(0))
			{
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
				try
				{
					Exception error = null;
					// A file missing on the server ends with a null result and a WebException
					// passed to the failure handler.
					Assert.Null(Download(new WebDownload(), "http://downloads.example/dotnet/Missing.zip", null, e => error = e));
					Assert.IsType<WebException>(error);

					WebDownload webDownload = new WebDownload();
					// The progress handler cancels on the first report, and the cancelled download
					// also returns null.
					Assert.Null(Download(webDownload, "http://downloads.example/dotnet/Reflector.zip", (bytesRead, totalBytes) => webDownload.CancelDownload(), null));
				}
				finally
				{
					WebRequest.DefaultWebProxy = proxy;
				}
			}
		}

		[Fact]
		public void CrefPrefixPicksTheSelection()
		{
			// openInExistingWindow is private, so it is invoked through reflection with the
			// browser's window handle, a null second argument and a cref.
			MethodInfo open = typeof(ReflectorService).GetMethod("openInExistingWindow", BindingFlags.NonPublic | BindingFlags.Instance);
			using (global::Reflector.BrowserForm browser = new global::Reflector.BrowserForm())
			{
				foreach (string kind in new[] { "Method", "Type", "Property", "Event", "Field" })
				{
					// The kind's first letter becomes the cref prefix. For example, "Method" gives
					// "M:Sample.Calculator" and the expected text "SelectMethodDeclaration
					// M:Sample.Calculator".
					string cref = kind[0] + ":Sample.Calculator";
					open.Invoke(new ReflectorService(), new object[] { browser.Handle, null, cref });
					Assert.Equal("Select" + kind + "Declaration " + cref, browser.Controls["selection"].Text);
				}
				open.Invoke(new ReflectorService(), new object[] { browser.Handle, null, "N:Sample" });
				open.Invoke(new ReflectorService(), new object[] { browser.Handle, null, "X:Sample" });
				// Neither the N: call nor the X: call changes the selection, so it still shows the
				// Field cref from the last pass of the loop.
				Assert.Equal("SelectFieldDeclaration F:Sample.Calculator", browser.Controls["selection"].Text);
				Assert.Contains("Namespace declarations aren't supported.", trace.ToString());
				Assert.Contains("Unknown member prefix 'X'", trace.ToString());
			}
		}
	}
}
