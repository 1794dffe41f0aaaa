/*
 * Reaches the host's command bars through the DTE that the component's site supplies, so it works
 * only after the component has been added to a container. FindBar follows a slash-separated path
 * from a top-level bar through popup controls. FindCommandBar and AddButton wrap what they find or
 * create in the private Bar and Control classes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;
using TortaTec.ManagedAddIns.CommandBars;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// Finds and fills the host's command bars.
	/// </summary>
	public class CommandBarsService : Component
	{
		private _CommandBars commandBars
		{
			// This is fetched on every use; without a site GetService returns null, and the
			// dereference then throws.
			get { return (_CommandBars) ((DTE) GetService(typeof(DTE))).CommandBars; }
		}

		/// <summary>
		/// Finds a command bar by its path, e.g. "Bar/Popup/Popup"; null when there is none.
		/// </summary>
		public ICommandBar FindCommandBar(string path)
		{
			CommandBar commandBar = FindBar(path);
			return commandBar == null ? null : new Bar(commandBar);
		}

		internal CommandBar FindBar(string path)
		{
			// For example, "Tools/Options" takes the top-level bar Tools, then the popup control
			// named Options on it, and carries on from that popup's own bar.
			string[] names = path.Split('/');
			try
			{
				CommandBar commandBar = commandBars[names[0]];
				for (int i = 1; i < names.Length; i++)
					commandBar = ((CommandBarPopup) commandBar.Controls[names[i]]).CommandBar;
				return commandBar;
			}
			catch (Exception)
			{
				// A missing name, or a control that is not a popup, lands here and gives null.
				return null;
			}
		}

		public ICommandBarButton AddButton(ICommandBar commandBar, string caption, Image image, bool beginGroup, EventHandler click)
		{
			// This only works with a Bar that this class created, since the cast fails for any
			// other ICommandBar; the final true adds the button as temporary.
			CommandBarButton button = (CommandBarButton) ((Bar) commandBar).commandBar.Controls.Add(
				MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
			button.Caption = caption;
			button.BeginGroup = beginGroup;
			if (image != null)
			{
				// The button takes its face from the clipboard.
				Clipboard.SetImage(image);
				// The pasted icon is shown together with the caption; the SetImage call above
				// overwrites whatever the clipboard held.
				button.Style = MsoButtonStyle.msoButtonIconAndCaption;
				button.PasteFace();
			}
			// Adapts the Office click event to a plain EventHandler with this service as sender,
			// and leaves cancelDefault unchanged.
			button.Click += delegate(CommandBarButton ctrl, ref bool cancelDefault) { click(this, EventArgs.Empty); };
			return new Control(button);
		}

		private class Bar : ICommandBar, ICommandBarControls
		{
			internal CommandBar commandBar;

			public Bar(CommandBar commandBar)
			{
				this.commandBar = commandBar;
			}

			public ICommandBarControls Controls
			{
				// The bar serves as its own control collection.
				get { return this; }
			}

			public int Count
			{
				get { return commandBar.Controls.Count; }
			}

			public ICommandBarControl this[int index]
			{
				// Each read of the indexer builds a new wrapper, so two reads of the same index
				// give different objects.
				get { return new Control(commandBar.Controls[index]); }
			}
		}

		private class Control : ICommandBarButton
		{
			private CommandBarControl control;

			public Control(CommandBarControl control)
			{
				this.control = control;
			}

			public string Caption
			{
				get { return control.Caption; }
			}

			public void Delete(bool temporary)
			{
				control.Delete(temporary);
			}
		}
	}
}
