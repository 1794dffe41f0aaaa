using System;
using System.Text.RegularExpressions;

namespace TestDriven.Services.Build {
	/// <summary>
	/// Represents a build task.
	/// </summary>
	public class BuildTask {
		private static Regex regex;
		private string file;
		private int line;
		private int column;
		private string type;
		private string code;
		private string description;
		
		static BuildTask() {
			regex = new Regex(@"^(\s*)(?<file>[^(]+)[(](?<line>[0-9]+)[,](?<column>[0-9]+)[)]:[ ](?<type>error|warning)[ ](?<code>[^:]+)[:][ ](?<description>[^\r\n]*)");
		}

		/// <summary>
		/// Tries to parse the build task from the given text.
		/// </summary>
		/// <param name="text">Text.</param>
		/// <returns><see cref="BuildTask"/> or <c>null</c>.</returns>
		public static BuildTask TryParse(string text) {
			Match match = regex.Match(text);
			if (!match.Success)
				return null;
			string file = match.Groups["file"].Value;
			int line = int.Parse(match.Groups["line"].Value);
			int column = int.Parse(match.Groups["column"].Value);
			string type = match.Groups["type"].Value;
			string code = match.Groups["code"].Value;
			string description = match.Groups["description"].Value;
			return new BuildTask(file, line, column, type, code, description);
		}
		
		/// <summary>
		/// Constructs a BuildTask instance.
		/// </summary>
		/// <param name="file">The file on which to perform the task.</param>
		/// <param name="line">The line number on which to perform the task.</param>
		/// <param name="column">The column number on which to perform the task.</param>
		/// <param name="type">The task type, <c>error</c> or <c>warning</c>.</param>
		/// <param name="code">The compiler code.</param>
		/// <param name="description">The description of the task</param>
		public BuildTask(string file, int line, int column, string type, string code, string description) {
			this.file = file;
			this.line = line;
			this.column = column;
			this.type = type;
			this.code = code;
			this.description = description;
		}

		/// <summary>
		/// File associated with the task.
		/// </summary>
		public string File {
			get { return file; }
		}

		/// <summary>
		/// Line number associated with the task.
		/// </summary>
		public int Line {
			get { return line; }
		}
		
		/// <summary>
		/// Column number associated with the tasks.
		/// </summary>
		public int Column {
			get { return column; }
		}
		
		/// <summary>
		/// Task type.
		/// </summary>
		public string Type {
			get { return type; }
		}
		
		/// <summary>
		/// Compiler code associated with the task.
		/// </summary>
		public string Code {
			get { return code; }
		}
		
		/// <summary>
		/// Task description.
		/// </summary>
		public string Description {
			get { return description; }
		}
	}
}
