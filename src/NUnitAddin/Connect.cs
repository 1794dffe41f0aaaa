/*
 * When the host connects, reads NUnitAddin.config from the add-in assembly's folder, creates each
 * listed service and command target from its type name, and adds them to one container that also
 * answers GetService. Command targets that report themselves unavailable are dropped; the others
 * are registered with the host under the ProgId prefix, and may also get a command bar button.
 * QueryStatus and Exec look the full command name up in commandTargets and forward to that target.
 * Disconnecting disposes the container and empties the table, after which GetService returns null.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using TortaTec.ManagedAddIns;
using TortaTec.ManagedAddIns.Services;

namespace NUnitAddin
{
	/// <summary>
	/// The add-in's start: the host creates it and connects it. It creates the services and
	/// the command targets that NUnitAddin.config lists and routes the host's commands to them.
	/// </summary>
	[ProgId(NUnitAddinConstants.PROG_ID)]
	public class Connect : IDTExtensibility2, IDTCommandTarget, IServiceProvider
	{
		private const string CONFIG_FILE = "NUnitAddin.config";
		private AddInContainer container;
		/// <summary>
		/// Keyed by the full command name, which is the ProgId, a dot and the config name; a
		/// missing key yields null, which QueryStatus and Exec treat as an unknown command.
		/// </summary>
		private IDictionary commandTargets = new Hashtable();

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			DTE dte = (DTE) application;
			container = new AddInContainer(dte);

			// CodeBase is a URI, and LocalPath turns it into a file path, so the config is read
			// from beside the add-in assembly whatever the host's current directory is.
			string directory = Path.GetDirectoryName(new Uri(typeof(Connect).Assembly.CodeBase).LocalPath);
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(directory, CONFIG_FILE));

			// Services are added before any command, so that CommandBarsService can be fetched
			// from the container below.
			foreach (XmlElement service in doc.SelectNodes("/addin/services/service"))
				container.Add(create(service));

			CommandBarsService commandBarsService = (CommandBarsService) ((IServiceProvider) container).GetService(typeof(CommandBarsService));
			foreach (XmlElement command in doc.SelectNodes("/addin/commands/command"))
			{
				string name = command.GetAttribute("name");
				IComponent target = create(command);
				container.Add(target, name);

				IDynamicCommand dynamicCommand = target as IDynamicCommand;
				// A target that is not an IDynamicCommand is always registered, and one that is
				// gets registered only while Available is true; removing it keeps the container's
				// GetService from handing it out.
				if (dynamicCommand != null && !dynamicCommand.Available)
				{
					Trace.WriteLine("Command '" + name + "' isn't available");
					container.Remove(target);
					continue;
				}

				// For example, a command named RunTests gets the ProgId followed by ".RunTests",
				// and that is the name the host passes back to QueryStatus and Exec.
				string fullName = NUnitAddinConstants.PROG_ID + "." + name;
				commandTargets[fullName] = target;
				addNamedCommand(dte, (AddIn) addInInst, commandBarsService, command, name, fullName);
			}
		}

		/// <summary>
		/// Type.GetType is called with true, so an unloadable type name throws and ends
		/// OnConnection. An instance that is also a configuration section handler is handed the XML
		/// element itself, and whatever Create returns is used instead. The result must be an
		/// IComponent, or the cast throws.
		/// </summary>
		private static IComponent create(XmlElement element)
		{
			Type type = Type.GetType(element.GetAttribute("type"), true);
			object instance = Activator.CreateInstance(type);

			IConfigurationSectionHandler handler = instance as IConfigurationSectionHandler;
			if (handler != null)
				instance = handler.Create(null, null, element);

			return (IComponent) instance;
		}

		private static void addNamedCommand(DTE dte, AddIn addIn, CommandBarsService commandBarsService, XmlElement element, string name, string fullName)
		{
			Command command;
			try
			{
				// The catch treats an ArgumentException as meaning no command has this name, so a
				// new command is created only then and an existing registration is reused.
				command = dte.Commands.Item(fullName, -1);
			}
			catch (ArgumentException)
			{
				// The command is registered with no context GUIDs and with a status of supported
				// and enabled.
				object[] contextGuids = new object[0];
				command = dte.Commands.AddNamedCommand(
					addIn, name, element.GetAttribute("buttonText"), element.GetAttribute("tooltip"), true, 0, ref contextGuids,
					(int) (vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled));
			}

			string commandBarPath = element.GetAttribute("commandBar");
			// GetAttribute returns an empty string when the attribute is absent, so a command
			// without commandBar gets no button.
			if (commandBarPath.Length == 0)
				return;

			// FindBar returns null for a path it can't follow, so a wrong path is only traced;
			// position 1 puts the control first on the bar.
			CommandBar commandBar = commandBarsService.FindBar(commandBarPath);
			if (commandBar == null)
				Trace.WriteLine("Couldn't find command bar at '" + commandBarPath + "'");
			else
				command.AddControl(commandBar, 1);
		}

		public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
		{
			// Container is null when OnConnection never got as far as creating it; disposing the
			// container also disposes the components it holds.
			if (container != null)
				container.Dispose();
			container = null;
			commandTargets.Clear();
		}

		public void OnAddInsUpdate(ref Array custom)
		{
		}

		public void OnStartupComplete(ref Array custom)
		{
		}

		public void OnBeginShutdown(ref Array custom)
		{
		}

		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText)
		{
			// A name that is not in the table is answered Unsupported, and no target is called.
			IDTCommandTarget target = (IDTCommandTarget) commandTargets[CmdName];
			if (target == null)
				StatusOption = vsCommandStatus.vsCommandStatusUnsupported;
			else
				target.QueryStatus(CmdName, NeededText, ref StatusOption, ref CommandText);
		}

		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled)
		{
			// An unknown name is ignored, and Handled keeps the value the host passed in.
			IDTCommandTarget target = (IDTCommandTarget) commandTargets[CmdName];
			if (target != null)
				target.Exec(CmdName, ExecuteOption, ref VariantIn, ref VariantOut, ref Handled);
		}

		public object GetService(Type serviceType)
		{
			// Returns null before connection and after disconnection.
			return container == null ? null : ((IServiceProvider) container).GetService(serviceType);
		}
	}
}
