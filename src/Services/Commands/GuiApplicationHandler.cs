/*
 * Configuration section handler that creates a GuiApplicationTarget from the section's
 * applicationName attribute. A missing attribute gives an empty name.
 */
using System.Configuration;
using System.Xml;

namespace TestDriven.Services.Commands
{
	public class GuiApplicationHandler : IConfigurationSectionHandler
	{		
		public object Create(object parent, object configContext, XmlNode section)
		{
			XmlElement elem = (XmlElement) section;
			string applicationName = elem.GetAttribute("applicationName");

			return new GuiApplicationTarget(applicationName);
		}
	}
}
