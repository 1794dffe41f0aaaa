// Stand-in for the assembly browser (the real browser can't be had here).
using System;

namespace Reflector
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
		}
	}
}
