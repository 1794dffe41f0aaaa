// Part of the Visual Studio stand-in: Visual Studio itself can't run here. The commands: a few of
// Visual Studio's own (build selection, save all, copy) and the add-in's named commands.
using System;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;

namespace VisualStudio.Stub
{
	[Com(typeof(Commands))]
	public class CommandsStub : ComCollection
	{
		internal const string STANDARD = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
		private readonly Studio studio;
		private int nextId = 1;

		internal CommandsStub(Studio studio) : base(c => ((CommandStub) c).Name)
		{
			this.studio = studio;
			Items.Add(new CommandStub(this, "Build.BuildSelection", STANDARD, 892, arg => studio.BuildSelection()));
			Items.Add(new CommandStub(this, "File.SaveAll", STANDARD, 224, arg => studio.Dte.documents.SaveAll()));
			Items.Add(new CommandStub(this, "Edit.Copy", STANDARD, 15, arg => studio.Copy()));
			// The debugger's switch to managed code, not available outside a debugging session.
			Items.Add(new CommandStub(this, null, "{C9DD4A59-47FB-11D2-83E7-00C04F9902C1}", 32769, null));
		}

		public DteStub DTE { get { return studio.Dte; } }

		/// <summary>By name (ID -1) or by GUID and ID; ArgumentException when absent.</summary>
		public CommandStub Item(object index, int id)
		{
			CommandStub command;
			lock (Items)
				command = Items.Cast<CommandStub>().FirstOrDefault(c => id == -1
					? string.Equals(c.Name, index as string, StringComparison.OrdinalIgnoreCase)
					: string.Equals(c.Guid, index as string, StringComparison.OrdinalIgnoreCase) && c.ID == id);
			if (command == null)
				throw new ArgumentException("No command " + index + " " + id);
			return command;
		}

		internal CommandStub Find(string name)
		{
			return Item(name, -1);
		}

		public CommandStub AddNamedCommand(AddInStub addIn, string name, string buttonText, string tooltip, bool msoButton, int bitmap, ref object[] contextUIGUIDs, int vsCommandDisabledFlagsValue)
		{
			string fullName = addIn.ProgID + "." + name;
			lock (Items)
			{
				if (Items.Cast<CommandStub>().Any(c => c.Name == fullName))
					throw new ArgumentException("The command " + fullName + " exists");
				CommandStub command = new CommandStub(this, fullName, addIn.Guid, nextId++, arg => studio.ExecuteCommand(fullName, arg)) { AddIn = addIn, ButtonText = buttonText };
				Items.Add(command);
				return command;
			}
		}

		public void Raise(string guid, int id, ref object customIn, ref object customOut)
		{
			Item(guid, id).Run(customIn);
		}
	}

	[Com(typeof(Command))]
	public class CommandStub
	{
		private readonly CommandsStub commands;
		private readonly Action<object> run;

		internal CommandStub(CommandsStub commands, string name, string guid, int id, Action<object> run)
		{
			this.commands = commands;
			this.run = run;
			Name = name;
			Guid = guid;
			ID = id;
		}

		public string Name { get; private set; }
		public string Guid { get; private set; }
		public int ID { get; private set; }
		public bool IsAvailable { get { return run != null; } }
		public CommandsStub Collection { get { return commands; } }
		public DteStub DTE { get { return commands.DTE; } }
		/// <summary>The add-in of a named command, else null.</summary>
		internal AddInStub AddIn { get; set; }
		internal string ButtonText { get; set; }

		internal void Run(object arg)
		{
			run(arg);
		}

		/// <summary>A button of this command on the command bar (a CommandBar) at the position (1-based).</summary>
		public CommandBarButtonStub AddControl(object owner, int position)
		{
			CommandBarStub bar = ComObject.Unwrap<CommandBarStub>(owner);
			CommandBarButtonStub button = bar.controls.Insert(new CommandBarButtonStub(bar) { Caption = ButtonText, Command = this }, position);
			button.Click += delegate(CommandBarButton ctrl, ref bool cancelDefault) { Run(null); };
			return button;
		}

		/// <summary>Removes the command and its buttons.</summary>
		public void Delete()
		{
			lock (commands.Items)
				commands.Items.Remove(this);
			foreach (CommandBarButtonStub button in DTE.commandBars.AllControls().OfType<CommandBarButtonStub>().Where(b => b.Command == this))
				button.Delete(false);
		}
	}
}
