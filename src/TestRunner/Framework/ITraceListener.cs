/*
 * Destination for a runner's text output, with or without a category.
 */
namespace TestDriven.TestRunner.Framework
{
	public interface ITraceListener
	{
		void Write(string text);
		void WriteLine(string text);
		void Write(string text, string category);
		void WriteLine(string text, string category);
	}
}
