// Stand-in for the assembly browser (the real browser can't be had here): a window that lists the
// assemblies of the [AssemblyManager] section of the Reflector.cfg beside the exe, and takes the
// RemoteController's commands into that list and its selection line.
using System;
using System.IO;
using System.Windows.Forms;

namespace Reflector
{
	public class BrowserForm : Form
	{
		private ListBox assemblies = new ListBox();
		private Label selection = new Label();

		public BrowserForm()
		{
			Text = "Reflector";
			Width = 600;
			Height = 400;
			assemblies.Name = "assemblies";
			assemblies.Dock = DockStyle.Fill;
			selection.Name = "selection";
			selection.Dock = DockStyle.Bottom;
			Controls.Add(assemblies);
			Controls.Add(selection);

			string cfg = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Reflector.cfg");
			if(!File.Exists(cfg))
				return;
			string section = null;
			foreach(string line in File.ReadAllLines(cfg))
			{
				if(line.StartsWith("[") && line.EndsWith("]"))
					section = line;
				else if(section == "[AssemblyManager]" && line.Length > 0)
					assemblies.Items.Add(line);
			}
		}

		/// <summary>A RemoteController command: LoadAssembly, UnloadAssembly or Select...Declaration.</summary>
		public void Execute(string command, string value)
		{
			if(command == "LoadAssembly")
				assemblies.Items.Add(value);
			else if(command == "UnloadAssembly")
				assemblies.Items.Remove(value);
			else
				selection.Text = command + " " + value;
		}
	}

	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new BrowserForm());
		}
	}
}
