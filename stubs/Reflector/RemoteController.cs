// Stand-in for the assembly browser's remote control (the real browser can't be had here): hands
// each command to the browser window as a WM_COPYDATA message "Command\tvalue".
using System;
using System.Runtime.InteropServices;

namespace Reflector
{
	public class RemoteController
	{
		internal const int WM_COPYDATA = 0x004A;

		[StructLayout(LayoutKind.Sequential)]
		internal struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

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
			string text = command + "\t" + value;
			COPYDATASTRUCT data = new COPYDATASTRUCT();
			data.cbData = (text.Length + 1) * 2;
			data.lpData = Marshal.StringToHGlobalUni(text);
			try
			{
				SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref data);
			}
			finally
			{
				Marshal.FreeHGlobal(data.lpData);
			}
		}
	}
}
