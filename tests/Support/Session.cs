using System;
using System.Collections.Generic;
using System.IO;
using VisualStudio.Stub;
using Xunit;

// The sessions share the stand-in's build engine, the clipboard and the registry: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestDriven.Tests
{
	/// <summary>
	/// The sample solution, copied to a fresh folder, open in the Visual Studio stand-in with the
	/// add-in connected as the host example connects it.
	/// </summary>
	public class Session : IDisposable
	{
		public readonly Studio Studio;
		public readonly string SolutionDir;
		public readonly object AddIn;
		private readonly List<string> lines = new List<string>();

		public Session()
		{
			SolutionDir = Path.Combine(Path.GetTempPath(), "addin-" + Guid.NewGuid().ToString("N"));
			Copy(Path.Combine(RepoDir, "example", "Sample"), SolutionDir);
			Studio = new Studio(Path.Combine(SolutionDir, "Sample.sln"));
			Studio.Log += line => { lock (lines) lines.Add(line); };
			AddIn = Host.Program.Load(typeof(NUnitAddin.Connect).Assembly);
			Studio.Connect(AddIn);
		}

		public static string RepoDir
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!Directory.Exists(Path.Combine(dir, "example", "Sample")))
					dir = Path.GetDirectoryName(dir);
				return dir;
			}
		}

		public IReadOnlyList<string> Lines
		{
			get { lock (lines) return lines.ToArray(); }
		}

		public string Text
		{
			get { return string.Join("\n", Lines); }
		}

		public bool Exec(string shortName, object arg = null)
		{
			return Studio.ExecuteCommand("TestDriven.NET." + shortName, arg);
		}

		public void WaitForRun()
		{
			Host.Program.WaitForRun(AddIn);
		}

		public T GetService<T>()
		{
			return (T) ((IServiceProvider) AddIn).GetService(typeof(T));
		}

		public void Dispose()
		{
			WaitForRun();
			Studio.Disconnect();
			try { Directory.Delete(SolutionDir, true); } catch (IOException) { }
		}

		/// <summary>Copies a folder, leaving out the build's bin and obj folders.</summary>
		internal static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(from))
				if (Path.GetFileName(dir) != "bin" && Path.GetFileName(dir) != "obj")
					Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}
	}
}
