// Part of the Visual Studio stand-in: Visual Studio itself can't run here. Open documents of the
// solution's files, each with its window, its caret line and its saved state.
using System.IO;
using System.Linq;
using EnvDTE;

namespace VisualStudio.Stub
{
	[Com(typeof(Documents))]
	public class DocumentsStub : ComCollection
	{
		public DocumentsStub() : base(d => ((DocumentStub) d).Name)
		{
		}

		internal DocumentStub Active { get; set; }

		/// <summary>The open document of the file, else null.</summary>
		internal DocumentStub Find(string file)
		{
			lock (Items) return Items.Cast<DocumentStub>().FirstOrDefault(d => d.FullName == file);
		}

		/// <summary>The document of the file, opened when it isn't.</summary>
		internal DocumentStub Open(Studio studio, string file, ProjectItemStub projectItem)
		{
			lock (Items)
			{
				DocumentStub document = Find(file);
				if (document == null)
					Items.Add(document = new DocumentStub(studio, file, projectItem));
				return document;
			}
		}

		public void SaveAll()
		{
			foreach (DocumentStub document in Items.ToArray())
				if (!document.Saved)
					document.Save(null);
		}
	}

	[Com(typeof(Document))]
	public class DocumentStub
	{
		private readonly Studio studio;
		private readonly TextDocumentStub textDocument;
		internal readonly WindowStub Window;
		/// <summary>The caret line (1-based).</summary>
		internal int Line = 1;
		/// <summary>Edited text not yet saved (null: the file on disk).</summary>
		internal string Text;

		internal DocumentStub(Studio studio, string file, ProjectItemStub projectItem)
		{
			this.studio = studio;
			FullName = file;
			ProjectItem = projectItem;
			Saved = true;
			textDocument = new TextDocumentStub(this);
			Window = new WindowStub(studio, Name, Constants.vsDocumentKindText, vsWindowType.vsWindowTypeDocument, textDocument) { Document = this };
		}

		public string FullName { get; private set; }
		public string Name { get { return System.IO.Path.GetFileName(FullName); } }
		public string Path { get { return System.IO.Path.GetDirectoryName(FullName) + System.IO.Path.DirectorySeparatorChar; } }
		public ProjectItemStub ProjectItem { get; private set; }
		public bool Saved { get; set; }
		public DteStub DTE { get { return studio.Dte; } }
		internal Studio Studio { get { return studio; } }

		public object Object(string modelKind)
		{
			return modelKind == "TextDocument" ? textDocument : null;
		}

		public void Activate()
		{
			Window.Activate();
		}

		/// <summary>Writes the edited text to disk and logs "Saved: file".</summary>
		public vsSaveStatus Save(string fileName)
		{
			if (Text != null)
				File.WriteAllText(FullName, Text);
			Text = null;
			Saved = true;
			studio.Write("Saved: " + FullName);
			return vsSaveStatus.vsSaveSucceeded;
		}
	}

	[Com(typeof(TextDocument))]
	public class TextDocumentStub
	{
		private readonly DocumentStub document;
		private readonly TextSelectionStub selection;

		internal TextDocumentStub(DocumentStub document)
		{
			this.document = document;
			selection = new TextSelectionStub(document);
		}

		public DocumentStub Parent { get { return document; } }
		public TextSelectionStub Selection { get { return selection; } }
		public DteStub DTE { get { return document.DTE; } }
	}

	[Com(typeof(TextSelection))]
	public class TextSelectionStub
	{
		private readonly DocumentStub document;

		internal TextSelectionStub(DocumentStub document)
		{
			this.document = document;
		}

		/// <summary>The caret, at the start of its line.</summary>
		public TextPointStub TopPoint { get { return new TextPointStub(document.FullName, document.Line, 1); } }
		public DteStub DTE { get { return document.DTE; } }

		/// <summary>Moves the caret to the point's line and logs "Document: file(line)".</summary>
		public void MoveToPoint(TextPointStub point, bool extend)
		{
			document.Line = point.Line;
			document.Studio.ShowLine(document.FullName, point.Line);
		}
	}
}
