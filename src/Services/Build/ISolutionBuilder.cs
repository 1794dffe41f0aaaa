/*
 * Builds the named projects under one solution configuration and returns a single success flag.
 */
using System.Collections;

namespace TestDriven.Services.Build
{
	public interface ISolutionBuilder
	{
		bool BuildProjects(string[] projectNames, string solutionConfiguration,
			IDictionary properties, IDictionary targetPaths);
	}
}
