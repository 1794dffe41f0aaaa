// The host example: plays Visual Studio's part over the Visual Studio stand-in (stubs/VisualStudio).
// It opens a solution, loads the add-in's start class as Visual Studio would, performs the steps
// given on the command line and prints what the add-in writes into the host.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using EnvDTE;
using TestDriven.Services;
using VisualStudio.Stub;

namespace Host
{
	public static class Program
	{
		const string Usage = @"Host SOLUTION STEP...
  open FILE:LINE             make a document active, caret on LINE
  select ITEM[,ITEM...]      select in Solution Explorer ("""" the solution, Project, Project\Folder\File.cs, Project\References\Name)
  modules PATH[,PATH...]     make the Modules window active
  callstack MODULE,FUNCTION,THISTYPE[,ARG...]  make the Call Stack window active with that frame
  exec NAME[=ARGUMENT]       run the add-in's command TestDriven.NET.NAME
  click PATH                 click a command bar button
  wait                       wait until the test run has ended
  sleep SECONDS              let the test run under way go on for a while
  findtests                  find the solution's tests
  gototest FULLNAME          go to a test by its full name";

		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			Trace.Listeners.Add(new ConsoleTraceListener());
			Studio studio = new Studio(args[0]);
			studio.Log += line => Console.WriteLine(line);
			object addIn = Load(typeof(TestDriven.Services.TestTargetService).Assembly);
			studio.Connect(addIn);
			for (int i = 1; i < args.Length; i++)
			{
				string step = args[i], value = i + 1 < args.Length ? args[i + 1] : null;
				string[] items = value == null ? null : value.Split(',');
				switch (step)
				{
					case "open":
						int colon = value.LastIndexOf(':');
						studio.OpenDocument(value.Substring(0, colon), int.Parse(value.Substring(colon + 1)));
						break;
					case "select": studio.SelectItems(items); break;
					case "modules": studio.ShowModules(items); break;
					case "callstack": studio.ShowCallStack(items[0], items[1], items[2], items.Skip(3).ToArray()); break;
					case "exec":
						int equals = value.IndexOf('=');
						studio.ExecuteCommand("TestDriven.NET." + (equals < 0 ? value : value.Substring(0, equals)), equals < 0 ? null : value.Substring(equals + 1));
						break;
					case "click": studio.ClickButton(value); break;
					case "wait": WaitForRun(addIn); i--; break;
					case "sleep": System.Threading.Thread.Sleep(int.Parse(value) * 1000); break;
					case "findtests": FindTests(addIn); i--; break;
					case "gototest": ((TestViewService) ((IServiceProvider) addIn).GetService(typeof(TestViewService))).GoToTest(value); break;
					default:
						Console.Error.WriteLine("Unknown step '" + step + "'\n" + Usage);
						return 2;
				}
				i++;
			}
			WaitForRun(addIn);
			studio.Disconnect();
			return 0;
		}

		/// <summary>Creates the add-in's start class: the class of the assembly that bears its ProgId.</summary>
		public static object Load(Assembly assembly)
		{
			Type start = assembly.GetTypes().First(t => Attribute.IsDefined(t, typeof(ProgIdAttribute)));
			return Activator.CreateInstance(start);
		}

		/// <summary>A test run is under way while the abort command is visible.</summary>
		public static void WaitForRun(object addIn)
		{
			IDTCommandTarget target = (IDTCommandTarget) addIn;
			while (true)
			{
				vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
				object text = null;
				target.QueryStatus("TestDriven.NET.AbortTestRun", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
				if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
					return;
				System.Threading.Thread.Sleep(100);
			}
		}

		static void FindTests(object addIn)
		{
			TestViewService service = (TestViewService) ((IServiceProvider) addIn).GetService(typeof(TestViewService));
			int found = 0;
			service.FoundTestFixture += (source, e) => { Interlocked.Increment(ref found); Console.WriteLine("Found fixture: " + e.TestPath); };
			service.FoundTest += (source, e) => { Interlocked.Increment(ref found); Console.WriteLine("Found test: " + e.TestPath); };
			service.FindTests();
			// The tests are found on another thread: wait until it has been quiet for a while.
			for (int seen = -1; seen != found; )
			{
				seen = found;
				System.Threading.Thread.Sleep(3000);
			}
		}
	}
}
