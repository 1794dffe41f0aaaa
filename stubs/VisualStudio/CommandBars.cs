// Part of the Visual Studio stand-in: Visual Studio itself can't run here. The command bars (menus)
// "Code Window", "Project and Solution Context Menus" (popup "Project" with popup "Test With") and
// "Tools", their popups and buttons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.CommandBars;

namespace VisualStudio.Stub
{
	[Com(typeof(CommandBars), typeof(_CommandBars))]
	public class CommandBarsStub : ComCollection
	{
		public CommandBarsStub() : base(b => ((CommandBarStub) b).Name)
		{
			// Only these three bars exist in this stub; Visual Studio has many more.
			Items.Add(new CommandBarStub("Code Window"));
			CommandBarStub menus = new CommandBarStub("Project and Solution Context Menus");
			menus.controls.AddPopup("Project").CommandBar.controls.AddPopup("Test With");
			Items.Add(menus);
			Items.Add(new CommandBarStub("Tools"));
		}

		public CommandBarStub get_Item(object index)
		{
			return (CommandBarStub) Item(index);
		}

		/// <summary>Every control of every bar, at any depth.</summary>
		internal IEnumerable<CommandBarControlStub> AllControls()
		{
			return Items.Cast<CommandBarStub>().SelectMany(b => b.controls.All()).ToList();
		}
	}

	[Com(typeof(CommandBar))]
	public class CommandBarStub
	{
		internal readonly CommandBarControlsStub controls;

		internal CommandBarStub(string name)
		{
			Name = name;
			controls = new CommandBarControlsStub(this);
		}

		public string Name { get; set; }
		public bool Visible { get; set; }
		public CommandBarControlsStub Controls { get { return controls; } }
	}

	[Com(typeof(CommandBarControls))]
	public class CommandBarControlsStub : ComCollection
	{
		private readonly CommandBarStub bar;

		internal CommandBarControlsStub(CommandBarStub bar) : base(c => ((CommandBarControlStub) c).Caption)
		{
			this.bar = bar;
		}

		public CommandBarStub Parent { get { return bar; } }

		/// <summary>By caption or 1-based position.</summary>
		public CommandBarControlStub get_Item(object index)
		{
			return (CommandBarControlStub) Item(index);
		}

		public CommandBarControlStub Add(object type, object id = null, object parameter = null, object before = null, object temporary = null)
		{
			// Every type except msoControlPopup yields a button here, where Office also builds
			// edit, dropdown and combo box controls; id, parameter and temporary are ignored, and
			// before counts only when it is an int.
			CommandBarControlStub control = type is MsoControlType && (MsoControlType) type == MsoControlType.msoControlPopup
				? (CommandBarControlStub) new CommandBarPopupStub(bar) : new CommandBarButtonStub(bar);
			return Insert(control, before is int ? (int) before : int.MaxValue);
		}

		internal T Insert<T>(T control, int position) where T : CommandBarControlStub
		{
			lock (Items)
				Items.Insert(Math.Min(Math.Max(position, 1), Items.Count + 1) - 1, control);
			return control;
		}

		internal CommandBarPopupStub AddPopup(string caption)
		{
			return Insert(new CommandBarPopupStub(bar) { Caption = caption }, int.MaxValue);
		}

		internal IEnumerable<CommandBarControlStub> All()
		{
			lock (Items)
				return Items.Cast<CommandBarControlStub>().SelectMany(c => new[] { c }.Concat(c is CommandBarPopupStub ? ((CommandBarPopupStub) c).Controls.All() : new CommandBarControlStub[0])).ToList();
		}
	}

	public abstract class CommandBarControlStub
	{
		private readonly CommandBarStub parent;

		protected CommandBarControlStub(CommandBarStub parent)
		{
			this.parent = parent;
			Visible = true;
			Enabled = true;
		}

		public string Caption { get; set; }
		public bool BeginGroup { get; set; }
		public bool Visible { get; set; }
		public bool Enabled { get; set; }
		public string TooltipText { get; set; }
		public string Tag { get; set; }
		public CommandBarStub Parent { get { return parent; } }
		public abstract MsoControlType Type { get; }

		public void Delete(object temporary)
		{
			lock (parent.controls.Items)
				parent.controls.Items.Remove(this);
		}

		public virtual void Execute()
		{
		}
	}

	[Com(typeof(CommandBarButton))]
	public class CommandBarButtonStub : CommandBarControlStub
	{
		internal CommandBarButtonStub(CommandBarStub parent) : base(parent)
		{
		}

		public override MsoControlType Type { get { return MsoControlType.msoControlButton; } }
		public MsoButtonStyle Style { get; set; }
		/// <summary>The button's face, pasted from the clipboard.</summary>
		public Image Face { get; private set; }
		/// <summary>The command whose button this is, else null.</summary>
		internal CommandStub Command { get; set; }

		public event _CommandBarButtonEvents_ClickEventHandler Click;

		public void PasteFace()
		{
			Face = Clipboard.GetImage();
		}

		/// <summary>Clicks the button.</summary>
		public override void Execute()
		{
			// Handlers may set cancelDefault, but nothing reads it afterwards; in Office, setting
			// it to true stops the control's built-in action, and here there is none.
			bool cancelDefault = false;
			_CommandBarButtonEvents_ClickEventHandler click = Click;
			if (click != null)
				click(ComObject.Wrap<CommandBarButton>(this), ref cancelDefault);
		}
	}

	[Com(typeof(CommandBarPopup))]
	public class CommandBarPopupStub : CommandBarControlStub
	{
		private readonly CommandBarStub commandBar = new CommandBarStub(null);

		internal CommandBarPopupStub(CommandBarStub parent) : base(parent)
		{
		}

		public override MsoControlType Type { get { return MsoControlType.msoControlPopup; } }
		public CommandBarControlsStub Controls { get { return commandBar.controls; } }

		public CommandBarStub CommandBar
		{
			get
			{
				commandBar.Name = Caption;
				return commandBar;
			}
		}
	}
}
