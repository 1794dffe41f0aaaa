// Stand-in for the assembly browser (the real browser can't be had here): a window that lists the
// assemblies of the [AssemblyManager] section of the Reflector.cfg beside the exe, and takes the
// RemoteController's commands (WM_COPYDATA "Command\tvalue") into that list.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Reflector
{
	class BrowserForm : Form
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

		protected override void WndProc(ref Message m)
		{
			if(m.Msg == RemoteController.WM_COPYDATA)
			{
				RemoteController.COPYDATASTRUCT data = (RemoteController.COPYDATASTRUCT)m.GetLParam(typeof(RemoteController.COPYDATASTRUCT));
				string[] command = Marshal.PtrToStringUni(data.lpData).Split('\t');
				if(command[0] == "LoadAssembly")
					assemblies.Items.Add(command[1]);
				else if(command[0] == "UnloadAssembly")
					assemblies.Items.Remove(command[1]);
				else
					selection.Text = command[1];
				return;
			}
			base.WndProc(ref m);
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
