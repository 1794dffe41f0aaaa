using System;
using System.ComponentModel;
using EnvDTE;

namespace TortaTec.ManagedAddIns
{
	/// <summary>
	/// Holds the add-in's services and command targets; serves the DTE and every
	/// component by its type.
	/// </summary>
	public class AddInContainer : Container, IServiceProvider
	{
		private DTE dte;

		public AddInContainer(DTE dte)
		{
			this.dte = dte;
		}

		protected override object GetService(Type serviceType)
		{
			if (serviceType == typeof(DTE))
				return dte;
			// Components asks for this service itself: answering it from Components would recurse.
			if (serviceType == typeof(ContainerFilterService))
				return null;

			foreach (IComponent component in Components)
			{
				if (serviceType.IsInstanceOfType(component))
					return component;
			}

			return base.GetService(serviceType);
		}

		object IServiceProvider.GetService(Type serviceType)
		{
			return GetService(serviceType);
		}
	}
}
