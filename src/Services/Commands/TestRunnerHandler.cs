/*
 * Configuration section handler that creates a TestRunnerTarget from the testRunner and
 * runLastTargets attributes. A missing or empty runLastTargets means false, and any other text
 * that is not "true" or "false" makes Boolean.Parse throw FormatException.
 */
using System;
using System.Configuration;
using System.Xml;

namespace TestDriven.Services.Commands
{
	public class TestRunnerHandler : IConfigurationSectionHandler
	{		
		public object Create(object parent, object configContext, XmlNode section)
		{
			XmlElement elem = (XmlElement) section;

			// Reading Attributes keeps a missing testRunner attribute as null instead of an empty
			// string.
			string testRunnerName = null;
			XmlAttribute testRunnerAttribute = elem.Attributes["testRunner"];
			if (testRunnerAttribute != null)
				testRunnerName = testRunnerAttribute.Value;

			bool runLastTargets = false;
			string strRunLastTargets = elem.GetAttribute("runLastTargets");
			if (strRunLastTargets != null && strRunLastTargets.Length > 0)
				runLastTargets = Boolean.Parse(strRunLastTargets);

			return new TestRunnerTarget(testRunnerName, runLastTargets);
		}
	}
}
