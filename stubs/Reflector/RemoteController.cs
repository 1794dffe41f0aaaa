// Stand-in for the assembly browser's remote control (the real browser can't be had here).
using System;

namespace Reflector
{
	public class RemoteController
	{
		private IntPtr hWnd;

		public RemoteController(IntPtr hWnd)
		{
			this.hWnd = hWnd;
		}

		public void LoadAssembly(string fileName) { throw new NotImplementedException(); }
		public void UnloadAssembly(string fileName) { throw new NotImplementedException(); }
		public void SelectMethodDeclaration(string value) { throw new NotImplementedException(); }
		public void SelectTypeDeclaration(string value) { throw new NotImplementedException(); }
		public void SelectPropertyDeclaration(string value) { throw new NotImplementedException(); }
		public void SelectEventDeclaration(string value) { throw new NotImplementedException(); }
		public void SelectFieldDeclaration(string value) { throw new NotImplementedException(); }
	}
}
