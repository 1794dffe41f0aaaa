/*
 * Runs a test assembly for the add-in. It first checks that the file exists and is a .NET
 * assembly, then creates a fresh AppDomain based at the assembly's folder, using the assembly's
 * .config when one exists, and runs NUnitDomainRunner inside it. The domain runner stays in a
 * field for the length of the run so that Abort, called on another thread, can stop it. The
 * finally block clears that field and unloads the domain whatever the outcome.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Xml;

using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Adapters
{
	/// <summary>
	/// Runs NUnit tests with the framework's own runner, in an AppDomain of their own that is
	/// based at the test assembly's folder and unloaded after the run.
	/// </summary>
	public class NUnitTestRunner : ITestRunner, ITestRunnerInfo, IConfigurationSectionHandler
	{
		/// <summary>
		/// This is the name reported as every result's TestRunner, unless the config element's name
		/// attribute replaces it.
		/// </summary>
		private string name = "NUnit";
		private bool buildRequired = true;
		private bool saveAllRequired;
		private IDictionary buildGlobalProperties;
		private NUnitDomainRunner domainRunner;

		#region IConfigurationSectionHandler implementation

		/// <summary>
		/// Returns this object itself, so Connect.create registers this configured instance;
		/// bool.Parse throws on any value other than true or false, in any letter case.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			XmlElement element = (XmlElement) section;

			if (element.HasAttribute("name"))
				name = element.GetAttribute("name");
			if (element.HasAttribute("buildRequired"))
				buildRequired = bool.Parse(element.GetAttribute("buildRequired"));
			if (element.HasAttribute("saveAllRequired"))
				saveAllRequired = bool.Parse(element.GetAttribute("saveAllRequired"));

			// Each buildProperty child adds one name and value pair, and a repeated name keeps the
			// last value; the table stays null when there are no such children.
			foreach (XmlElement property in element.SelectNodes("buildProperty"))
			{
				if (buildGlobalProperties == null)
					buildGlobalProperties = new Hashtable();
				buildGlobalProperties[property.GetAttribute("name")] = property.GetAttribute("value");
			}

			return this;
		}

		#endregion

		#region ITestRunnerInfo implementation

		public bool BuildRequired
		{
			get { return buildRequired; }
		}

		public bool SaveAllRequired
		{
			get { return saveAllRequired; }
		}

		public IDictionary BuildGlobalProperties
		{
			get { return buildGlobalProperties; }
		}

		#endregion

		#region ITestRunner implementation

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			string fileName = Path.GetFileName(assemblyPath);

			// An empty TestRunResult has all three flags false, so the caller sees that nothing
			// was executed.
			if (!File.Exists(assemblyPath))
			{
				traceListener.WriteLine(fileName + " doesn't exist.", "INFO");
				return new TestRunResult();
			}

			if (!TortaTec.EnvDte.ProjectUtils.IsAssembly(assemblyPath))
			{
				traceListener.WriteLine(fileName + " isn't a .NET assembly.", "INFO");
				return new TestRunResult();
			}

			AppDomainSetup setup = new AppDomainSetup();
			// GetFullPath comes first so that a relative assembly path still gives an absolute
			// ApplicationBase.
			setup.ApplicationBase = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
			if (File.Exists(assemblyPath + ".config"))
				setup.ConfigurationFile = assemblyPath + ".config";

			AppDomain domain = AppDomain.CreateDomain(fileName, null, setup);
			try
			{
				Type type = typeof(NUnitDomainRunner);
				// The runner is created inside the new domain from this assembly's file; what
				// comes back is a remoting proxy, so Run executes in that domain.
				domainRunner = (NUnitDomainRunner) domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
				return domainRunner.Run(testListener, traceListener, assemblyPath, testPath, name);
			}
			finally
			{
				domainRunner = null;
				// Unloading discards every assembly that the run loaded into the domain.
				AppDomain.Unload(domain);
			}
		}

		public void Abort()
		{
			// The field is copied to a local so the null check and the call see the same
			// reference, even if Run's finally clears the field in between.
			NUnitDomainRunner runner = domainRunner;
			if (runner != null)
				runner.Stop();
		}

		#endregion
	}
}
