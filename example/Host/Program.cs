using System;

namespace Host
{
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			return 0;
		}
	}
}
