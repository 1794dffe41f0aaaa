// Stand-in for the assembly browser's remote control (the real browser can't be had here): hands
// each command to the browser window of that handle (one of this process; Mono gives no other).
using System;
using System.Windows.Forms;

namespace Reflector
{
	public class RemoteController
	{
		private IntPtr hWnd;

		public RemoteController(IntPtr hWnd)
		{
			this.hWnd = hWnd;
		}

		public void LoadAssembly(string fileName) { send("LoadAssembly", fileName); }
		public void UnloadAssembly(string fileName) { send("UnloadAssembly", fileName); }
		public void SelectMethodDeclaration(string value) { send("SelectMethodDeclaration", value); }
		public void SelectTypeDeclaration(string value) { send("SelectTypeDeclaration", value); }
		public void SelectPropertyDeclaration(string value) { send("SelectPropertyDeclaration", value); }
		public void SelectEventDeclaration(string value) { send("SelectEventDeclaration", value); }
		public void SelectFieldDeclaration(string value) { send("SelectFieldDeclaration", value); }

		private void send(string command, string value)
		{
			((BrowserForm)Control.FromHandle(hWnd)).Execute(command, value);
		}
	}
}
