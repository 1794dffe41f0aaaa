/*
 * A test runner that is handed the host's current project.
 */
namespace TestDriven.TestRunner.Framework
{
	public interface IProjectTestRunner
	{
		EnvDTE.Project CurrentProject { set; }
	}
}
