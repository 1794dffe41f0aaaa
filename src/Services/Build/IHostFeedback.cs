/*
 * Receives build progress: a logging start, per-task entries, and plain text.
 */
namespace TestDriven.Services.Build
{
	public interface IHostFeedback
	{
		void BeginLogging();
		void LogBuildTask(string text, BuildTask buildTask);
		void LogTextMessage(string text);
	}
}
