/*
 * Finds or creates the host's output pane named Test on first use, and gives out a
 * thread-synchronized writer that forwards text to that pane. The DTE is taken from the site when
 * one is assigned, so the pane, the writer and BringOutputWindowToFront all need the component to
 * be sited first.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using EnvDTE;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// Gives the add-in its own pane of the host's output window, and a writer into it.
	/// </summary>
	public class OutputWindowService : Component
	{
		private const string PANE_NAME = "Test";
		private DTE dte;
		private OutputWindowPane outputWindowPane;
		private TextWriter textWriter;

		public override ISite Site
		{
			get { return base.Site; }
			set
			{
				base.Site = value;
				// Setting a null site leaves the earlier DTE in place.
				if (value != null)
					dte = (DTE) GetService(typeof(DTE));
			}
		}

		public OutputWindowPane OutputWindowPane
		{
			get
			{
				if (outputWindowPane == null)
				{
					OutputWindowPanes panes = outputWindow.OutputWindowPanes;
					try
					{
						// Item throws when no pane has this name, and the catch then creates the
						// pane; either way it is cached for every later call.
						outputWindowPane = panes.Item(PANE_NAME);
					}
					catch
					{
						outputWindowPane = panes.Add(PANE_NAME);
					}
				}
				return outputWindowPane;
			}
		}

		public TextWriter TextWriter
		{
			get
			{
				if (textWriter == null)
					textWriter = TextWriter.Synchronized(new PaneWriter(this));
				return textWriter;
			}
		}

		public void BringOutputWindowToFront()
		{
			// Shown, not activated: the test run reads the active window afterwards.
			dte.Windows.Item(Constants.vsWindowKindOutput).Visible = true;
			OutputWindowPane.Activate();
		}

		private OutputWindow outputWindow
		{
			get { return (OutputWindow) dte.Windows.Item(Constants.vsWindowKindOutput).Object; }
		}

		private class PaneWriter : TextWriter
		{
			private OutputWindowService service;

			public PaneWriter(OutputWindowService service)
			{
				this.service = service;
			}

			public override Encoding Encoding
			{
				get { return Encoding.Unicode; }
			}

			public override void Write(char value)
			{
				// Each char becomes a string of length one, so any write that goes through
				// Write(char) reaches the pane a single character at a time.
				Write(value.ToString());
			}

			public override void Write(string value)
			{
				// Null and empty strings are dropped before they reach the pane.
				if (value != null && value.Length > 0)
					service.OutputWindowPane.OutputString(value);
			}
		}
	}
}
