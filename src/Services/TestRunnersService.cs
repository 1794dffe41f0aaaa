/*
 * Serves as the configuration section handler that lists test runners, and as the loader that
 * instantiates them by name. Create records the section's testRunners element and a base directory
 * for relative assembly paths, so it must run before GetTestRunner. GetTestRunner loads the
 * configured type from its assembly file, lets it configure itself from its own element when it
 * can, and caches it by name. Runners that are Components join a private container whose service
 * lookups go through this service first; that container exists only after Site is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

using TestDriven.TestRunner.Framework;

namespace TestDriven.Services
{
	public class TestRunnersService : Component, IConfigurationSectionHandler
	{
		#region Fields

		private XmlElement _testRunnersSection;
		private TestRunnersContainer _testRunnersContainer;
		private string _baseDirectory;
		private IDictionary _testRunnerDictionary = new Hashtable();

		#endregion

		#region IConfigurationSectionHandler implementation

		public object Create(object parent, object configContext, XmlNode section) 
		{
			string baseUri = section.BaseURI;

			// Relative assemblyFile paths are resolved against the directory of the configuration
			// file, or against the current directory when the section has no base URI.
			if (baseUri != null && baseUri.Length > 0)
				_baseDirectory = Path.GetDirectoryName(new Uri(baseUri).LocalPath);
			else
				_baseDirectory = Directory.GetCurrentDirectory();

			_testRunnersSection = (XmlElement) section.SelectSingleNode("testRunners");
		   
			return this;
		}

		#endregion

		#region Properties

		public override ISite Site
		{
			get { return base.Site; }
			set
			{
				base.Site = value;

				if (value != null)
					_testRunnersContainer = new TestRunnersContainer(this);
			}
		}

		#endregion

		#region Public methods
		
		public ITestRunner GetTestRunner(string name)
		{
			// Only successfully created runners are cached, so a runner disabled for this runtime
			// is checked again on every call.
			ITestRunner testRunner = (ITestRunner) _testRunnerDictionary[name];

			if (testRunner == null)
			{
				XmlElement testRunnerSection = findTestRunnerByName(name);
				if (testRunnerSection == null)
					throw new ApplicationException("Couldn't find TestRunner with name '" + name + "'");

				XmlAttribute nameAttribute = testRunnerSection.Attributes["name"];
				if (nameAttribute == null)
					throw new ApplicationException("name attribute not specified in testRunner");

				// Returns null rather than throwing, so callers must handle a missing runner.
				if (!isSupportedRuntime(testRunnerSection))
					// testRunner is disabled
					return null;
	
				XmlAttribute assemblyFileAttribute = testRunnerSection.Attributes["assemblyFile"];
				if (assemblyFileAttribute == null)
					throw new ApplicationException("assemblyFile attribute not specified in testRunner with name '" + name + "'");
		
				XmlAttribute typeNameAttribute = testRunnerSection.Attributes["typeName"];
				if (typeNameAttribute == null)
					throw new ApplicationException("typeName attribute not specified in testRunner with name '" + name + "'");

				// Loads the assembly from its full path and unwraps the created instance.
				object testRunnerObject = System.Activator.CreateInstanceFrom(toFullPath(assemblyFileAttribute.Value), typeNameAttribute.Value).Unwrap();

				// Assume IConfigurationSectionHandler implementation if it is supported
				if (testRunnerObject is IConfigurationSectionHandler)
				{
					IConfigurationSectionHandler customConfigurationSectionHandler = (IConfigurationSectionHandler) testRunnerObject;
					// The handler receives this service as parent and its own testRunner element,
					// and the object it returns replaces the created instance.
					testRunnerObject = customConfigurationSectionHandler.Create(this, null, testRunnerSection);
				}

				testRunner = testRunnerObject as ITestRunner;
				if (testRunner == null)
					throw new ApplicationException("testRunner '" + nameAttribute.Value + "' does not derive from " + typeof(ITestRunner).AssemblyQualifiedName);
				
				_testRunnerDictionary[name] = testRunner;

				// Sited runners get their services through TestRunnersContainer.GetService.
				Component component = testRunner as Component;
				if (component != null)
					_testRunnersContainer.Add(component, nameAttribute.Value);
			}

			return testRunner;
		}

		private bool isSupportedRuntime(XmlElement testRunnerSection)
		{
			XmlAttribute attribute = testRunnerSection.Attributes["supportedRuntimeVersions"];
			if (attribute == null)
				return true;
			// Each semicolon-separated entry must equal the runtime version string exactly, so
			// surrounding spaces prevent a match.
			string[] runtimeVersions = attribute.Value.Split(";".ToCharArray());

			// find our current runtime version
			foreach (string runtimeVersion in runtimeVersions)
				if (runtimeVersion == RuntimeEnvironment.GetSystemVersion())
					return true;

			return false;
		}

		#endregion

		#region Helper methods

		private string toFullPath(string file)
		{
			// Path.Combine keeps an absolute file path as it is and ignores the base directory.
			string assemblyFile = Path.Combine(_baseDirectory, file);

			return Path.GetFullPath(assemblyFile);
		}

		private XmlElement findTestRunnerByName(string name)
		{
			// The first element with a matching name wins.
			foreach (XmlNode node in _testRunnersSection.SelectNodes("testRunner"))
			{
				XmlElement element = node as XmlElement;
				if (element != null && element.HasAttribute("name") && element.GetAttribute("name") == name)
					return element;
			}

			return null;
		}

		#endregion

		#region Helper class

		private class TestRunnersContainer : Container
		{
			private TestRunnersService _testRunnersService;

			public TestRunnersContainer(TestRunnersService testRunnersService) : base() 
			{
				_testRunnersService = testRunnersService;
			}

			protected override object GetService(Type serviceType) 
			{
				// This service and its own site are asked first; the container's own services are
				// only the fallback.
				object instance = _testRunnersService.GetService(serviceType);
				if (instance == null)
					instance = base.GetService(serviceType);
				
				return instance;
			}
		}

		#endregion

	}
}
