/*
 * Launches the external assembly browser as a child process and drives its main window to load
 * assemblies and select a member. Start reuses a running process or starts a new one. A new launch
 * first makes sure the executable exists in a per-user application data folder, showing a download
 * wizard if it doesn't, and rewrites the browser's cfg file and .exe.config. Start then polls for
 * the main window and sends load, unload and select commands through RemoteController. The dte
 * field, set when the component is sited, supplies the owner window and a handle for the child,
 * while reflectedFiles keeps each assembly's write time across calls.
 */
namespace TestDriven.Services.Reflector
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Windows.Forms;

	using global::Reflector;

	public class ReflectorService : Component
	{
		private Process process;
		private EnvDTE.DTE dte;
		/// <summary>
		/// Maps an assembly path to the write time seen when it was last loaded, so a rebuilt file
		/// is unloaded before being loaded again.
		/// </summary>
		private IDictionary reflectedFiles = new Hashtable();

		[DllImport("user32.dll")]
		private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

		public override ISite Site 
		{
			get { return base.Site; }
			// Resolves the DTE as soon as a site is assigned; startReflectorProcess and
			// findOwnerWindow read dte.
			set
			{
				base.Site = value;
				if (value != null) 
					dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE)); 
			}
		}

		public void Start()
		{
			Start((string[])null, null);
		}

		public void Start(string[] assemblyFiles)
		{
			Start(assemblyFiles, null);
		}

		public void Start(string assemblyFile, string cref)
		{
			Start(new string[]{assemblyFile}, cref);
		}

		public void Start(string[] assemblyFiles, string cref)
		{
			// A new process is started only when none exists or the previous one has exited;
			// otherwise the running window is reused.
			if(process == null || process.HasExited)
			{
				// With no member to select, the assemblies go into the startup cfg and are cleared
				// here so they aren't loaded again through the window; with a cref they are loaded
				// through the remote controller after startup.
				if(cref == null && assemblyFiles != null)
				{
					process = startReflectorProcess(assemblyFiles);
					assemblyFiles = null;
				}
				else
					process = startReflectorProcess();

				if(process == null)
				{
					Trace.WriteLine("Couldn't start Reflector");
					return;
				}
			}

			// Polls for up to 5000 ms, in 100 ms steps, for the window; a zero handle means none
			// appeared.
			IntPtr mainWindowHandle = waitForMainWindowHandle(process, 5000);
			if(mainWindowHandle == IntPtr.Zero)
				Trace.WriteLine("Couldn't open Reflector window");
			else
				openInExistingWindow(mainWindowHandle, assemblyFiles, cref);
		}

		/// <summary>
		/// Wraps a raw window handle so the wizard dialog can be owned by the IDE main window.
		/// </summary>
		private class Win32Window : IWin32Window
		{
			private IntPtr handle;

			public Win32Window(IntPtr handle)
			{
				this.handle = handle;
			}

			public IntPtr Handle
			{
				get { return handle; }
			}
		}

		private Process startReflectorProcess()
		{
			return startReflectorProcess(null);
		}

		private Process startReflectorProcess(string[] assemblyFiles)
		{
			string productFolderPath = createDirectoryToStoreReflector();
			string reflectorExeFilePath = Path.Combine(productFolderPath, "Reflector.exe");

			// When the executable is missing, the wizard is shown modally with the target path;
			// any result other than OK aborts, and Start logs the failure.
			if(!File.Exists(reflectorExeFilePath))
			{
				GetReflectorWizardForm form = new GetReflectorWizardForm(reflectorExeFilePath);

				IWin32Window owner = findOwnerWindow();
				DialogResult result = form.ShowDialog(owner);
				form.Dispose();

				if(result != DialogResult.OK)
					return null;
			}

			// Both config files are rewritten on every launch, the cfg one with the assemblies to
			// preload.
			string reflectorConfigFilePath = Path.Combine(productFolderPath, "Reflector.cfg");
			setupReflectorCfg(reflectorConfigFilePath, assemblyFiles);
			string reflectorExeConfigFilePath = Path.Combine(productFolderPath, "Reflector.exe.config");
			setupReflectorConfig(reflectorExeConfigFilePath);

			ProcessStartInfo processStartInfo = new ProcessStartInfo(reflectorExeFilePath);
			// UseShellExecute must be false for EnvironmentVariables to reach the child process.
			processStartInfo.UseShellExecute = false;

			// Passes the IDE main window handle to the child through an environment variable,
			// which needs dte to have been set through Site.
			processStartInfo.EnvironmentVariables[TestDriven.Reflector.ReflectorShared.WINDOW_HANDLE_VARIABLE_NAME] = dte.MainWindow.HWnd.ToString();

			return Process.Start(processStartInfo);
		}

		private static IntPtr waitForMainWindowHandle(Process process, int millis)
		{
			// e.g. 5000 ms gives 50 polls; Refresh is needed because Process caches
			// MainWindowHandle between reads.
			int polls = millis / 100;
			for(int i = 0; i < polls; i++)
			{
				IntPtr mainWindowHandle = process.MainWindowHandle;

				if(mainWindowHandle != IntPtr.Zero)
					return mainWindowHandle;

				Thread.Sleep(100);
				process.Refresh();
			}
			return IntPtr.Zero;
		}

		private bool openInExistingWindow(IntPtr hWnd, string[] assemblyFiles, string cref)
		{
			try
			{
				RemoteController remoteController = new RemoteController(hWnd);

				if(assemblyFiles != null)
				{
					foreach(string assemblyFile in assemblyFiles)
					{
						// Unloads an earlier loaded copy whose file has changed before loading it
						// again.
						unloadIfChanged(remoteController, assemblyFile);
						remoteController.LoadAssembly(assemblyFile);
					}
				}

				if(cref != null)
				{
					// The first character of the cref is its kind prefix: M method, T type, P
					// property, E event, F field; namespaces and other prefixes are only logged.
					// An empty cref throws here and is caught below, returning false.
					switch(cref[0])
					{
						case 'M':
							remoteController.SelectMethodDeclaration(cref);
							break;
						case 'T':
							remoteController.SelectTypeDeclaration(cref);
							break;
						case 'P':
							remoteController.SelectPropertyDeclaration(cref);
							break;
						case 'E':
							remoteController.SelectEventDeclaration(cref);
							break;
						case 'F':
							remoteController.SelectFieldDeclaration(cref);
							break;
						case 'N':
							Trace.WriteLine("Namespace declarations aren't supported.");
							break;
						case 'O':
						default:
							Trace.WriteLine(String.Format("Unknown member prefix '{0}'", cref[0]));
							break;
					}
				}

				// Brings the browser window to the front after loading and selecting.
				SwitchToThisWindow(hWnd, true);
				return true;
			}
			catch(Exception e)
			{
				// Any failure talking to the window is only traced; Start ignores the returned
				// flag.
				Trace.WriteLine(e);
				return false;
			}
		}
		
		private void unloadIfChanged(RemoteController remoteController, string assemblyFile)
		{
			DateTime lastWriteTime = File.GetLastWriteTime(assemblyFile);

			// e.g. a file first seen at write time T1 is recorded; when it later shows T2 it is
			// unloaded and T2 recorded. The time is stored even the first time a file is seen.
			if(reflectedFiles.Contains(assemblyFile))
			{
				DateTime reflectorLastWriteTime = (DateTime)reflectedFiles[assemblyFile];
				if(reflectorLastWriteTime != lastWriteTime)
					remoteController.UnloadAssembly(assemblyFile);
			}
			reflectedFiles[assemblyFile] = lastWriteTime;
		}

		private IWin32Window findOwnerWindow()
		{
			if(dte != null)
			{
				IntPtr handle = dte.MainWindow.HWnd;
				return new Win32Window(handle);
			}
			return null;
		}

		/// <summary>
		/// Writes the browser's .exe.config from scratch: supported runtimes, including the running
		/// CLR version, plus binding redirects.
		/// </summary>
		private static void setupReflectorConfig(string configFile)
		{
			using(StreamWriter writer = new StreamWriter(configFile, false))
			{
				writer.WriteLine("<?xml version='1.0'?>");
				writer.WriteLine("<configuration>");
				writer.WriteLine("\t<startup>");
				writer.WriteLine("\t\t<supportedRuntime version='v2.0.50727'/> <!-- 2.0 RC    -->");
				writer.WriteLine("\t\t<supportedRuntime version='v1.1.4322'/>  <!-- 1.1 RTM   -->");
				writer.WriteLine("\t\t<supportedRuntime version='v1.0.3705'/>  <!-- 1.0 RTM   -->");
	
				string systemVersion = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();
				writer.WriteLine(String.Format("\t\t<supportedRuntime version='{0}'/>", systemVersion));
				writer.WriteLine("\t</startup>");

				writer.WriteLine("\t<runtime>");
				writer.WriteLine("\t\t<assemblyBinding xmlns='urn:schemas-microsoft-com:asm.v1'>");

				// The EnvDTE redirect is added only when this add-in is bound against EnvDTE
				// 8.0.0.0.
				if(typeof(EnvDTE.DTE).Assembly.GetName().Version == new Version(8, 0, 0, 0))
				{
					writer.WriteLine("\t\t\t<dependentAssembly>");
					writer.WriteLine("\t\t\t\t<assemblyIdentity name='EnvDTE' publicKeyToken='b03f5f7f11d50a3a' culture='neutral' />");
					writer.WriteLine("\t\t\t\t<bindingRedirect oldVersion='7.0.3300.0' newVersion='8.0.0.0' />");
					writer.WriteLine("\t\t\t</dependentAssembly>");
				}

				string reflectorExeFilePath = Path.Combine(Path.GetDirectoryName(configFile), Path.GetFileNameWithoutExtension(configFile));
				AssemblyName assemblyName = AssemblyName.GetAssemblyName(reflectorExeFilePath);

				writer.WriteLine("\t\t\t<dependentAssembly>");
				writer.WriteLine("\t\t\t\t<assemblyIdentity name='Reflector' publicKeyToken='18ca6bb8dd6a03c3' culture='neutral' />");
				writer.WriteLine(String.Format("\t\t\t\t<bindingRedirect oldVersion='4.0.0.0-{0}' newVersion='{0}' />", assemblyName.Version.ToString()));
				writer.WriteLine("\t\t\t</dependentAssembly>");
				writer.WriteLine("\t\t</assemblyBinding>");
				writer.WriteLine("\t</runtime>");
				writer.WriteLine("</configuration>");
			}
		}

		private static void setupReflectorCfg(string configFileName, string[] assemblyFiles)
		{
			// Loads the existing cfg when present and changes only the sections below, so other
			// settings in the file are kept.
			ReflectorConfigFile config = new ReflectorConfigFile(configFileName);

			if(File.Exists(configFileName))
				config.Load();

			// The add-in DLL is expected beside this assembly, located through its CodeBase URI.
			string productBase = Path.GetDirectoryName(new Uri(typeof(ReflectorService).Assembly.CodeBase).LocalPath);
			string addInFilePath = Path.Combine(productBase, "TestDriven.Reflector.dll");

			config.SetValue("[AddInManager]", "\"" + addInFilePath + "\"");

			string systemVersion = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();
			// Sections are cleared before being refilled so entries from earlier launches don't
			// pile up; the assembly list is left empty.
			config.ClearSection("[AssemblyCache]");
			config.SetValue("[AssemblyCache]", String.Format("\"" + "%SystemRoot%\\Microsoft.net\\Framework\\{0}" + "\"", systemVersion));
			config.SetValue("[AssemblyCache]", "\"" + "%SystemRoot%\\Assembly" + "\"");

			config.ClearSection("[AssemblyList]");
			config.ClearSection("[AssemblyManager]");

			string[] gacAssemblyFiles = new string[]
			{
				"mscorlib.dll", 
				"System.dll",
				"System.Data.dll", 
				"System.Drawing.dll", 
				"System.Web.dll", 
				"System.Windows.Forms.dll", 
				"System.Xml.dll"
			};

			// Each framework assembly path is built from the running CLR version's folder; the
			// caller's assemblies are appended after them.
			foreach(string file in gacAssemblyFiles)
				config.SetValue("[AssemblyManager]", String.Format("\"" + "%SystemRoot%\\Microsoft.net\\Framework\\{0}\\" + file + "\"", systemVersion));

			if(assemblyFiles != null)
			{
				foreach(string file in assemblyFiles)
					config.SetValue("[AssemblyManager]", "\"" + file + "\"");
			}

			config.Save();
		}

		/// <summary>
		/// Creates the per-user storage folder under application data if needed and returns it; the
		/// executable and both config files live there.
		/// </summary>
		private static string createDirectoryToStoreReflector()
		{
			string userProfileFolderPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			string productFolderPath = Path.Combine(userProfileFolderPath, @"TortaTec\TestDriven.NET 2.0\Reflector".Replace('\\', Path.DirectorySeparatorChar));

			if(!Directory.Exists(productFolderPath))
				Directory.CreateDirectory(productFolderPath);

			return productFolderPath;
		}
	}
}
