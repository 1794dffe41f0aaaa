/*
 * Rewrites .NET stack trace lines into a "file(line,0): at method" form, or extracts file and line
 * as a StackFrame. Provider reads the runtime's own words for "at" and the file-and-line phrase
 * through reflection on a non-public Environment method, falls back to English text, and builds
 * two regexes from them.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TestDriven.Services.TestRunner
{
	/// <summary>
	/// Visual Studio utilities.
	/// </summary>
	public class VSUtils
	{
		#region Static fields

		private static VSUtils provider;
		
		#endregion

		#region Fields
		
		private string wordAt;
		private string wordsInLine;
		private Regex frameWithFileInfoRegex;
		private Regex frameWithoutFileInfoRegex;

		#endregion

		#region Construction

		public static VSUtils CreateProvider(string wordAt, string wordsInLine)
		{
			return new VSUtils(wordAt, wordsInLine);
		}

		public static VSUtils Provider
		{
			get
			{
				// Created lazily without locking.
				if (provider == null)
				{
					string wordAt = null;
					string wordsInLine = null;

					// If the non-public method is absent, the lookup gives null and the English
					// defaults below apply.
					MethodInfo methodInfo = typeof(Environment).GetMethod(
						"GetResourceString",
						BindingFlags.ExactBinding | BindingFlags.Static | BindingFlags.NonPublic,
						null,
						new Type[] { typeof(string) },
						null);

					if (methodInfo != null)
					{
						wordAt = (string) methodInfo.Invoke(null, new object[] { "Word_At" });
						wordsInLine = (string) methodInfo.Invoke(null, new object[] { "StackTrace_InFileLineNumber" });
					}
					
					// Set default values.
					if (wordAt == null)
						wordAt = "at";

					if (wordsInLine == null)
						wordsInLine = "in {0}:line {1}";

					provider = new VSUtils(wordAt, wordsInLine);
				}
				
				return provider;
			}
		}

		private VSUtils(string wordAt, string wordsInLine)
		{
			this.wordAt = wordAt;
			this.wordsInLine = wordsInLine;

			string regex = 
				@"^\s*" + 
				wordAt +
				@" (?<methodName>.+) " +
				string.Format(wordsInLine, @"(?<fileName>.+)", @"(?<lineNumber>\d+)") +
				@".*";

			frameWithFileInfoRegex = new Regex(regex);

			regex = @"^(\s*" + wordAt + @" )(?<methodName>.+)";
			frameWithoutFileInfoRegex = new Regex(regex);
		}

		#endregion

		#region Public methods

		public string GetVisualStudioStackFrame(string line)
		{
			Match m = frameWithFileInfoRegex.Match(line);

			if (m.Success)
			{
				string methodName = m.Groups["methodName"].Value;
				string fileName = m.Groups["fileName"].Value;
				int lineNumber = int.Parse(m.Groups["lineNumber"].Value);

				return fileName + "(" + lineNumber + ",0): " + wordAt + " " + methodName;
			}
			else
			{
				// Lines without file information become "at method" without the leading
				// whitespace; any other line is returned unchanged.
				m = frameWithoutFileInfoRegex.Match(line);

				if (m.Success)
				{
					string methodName = m.Groups["methodName"].Value;
					return wordAt + " " + methodName;
				}
				else
					return line;
			}
		}

		public StackFrame GetStackFrame(string line)
		{
			// Null unless the line carries both a file and a line number.
			Match m = frameWithFileInfoRegex.Match(line);

			if (m.Success)
			{
				string fileName = m.Groups["fileName"].Value;
				int lineNumber = int.Parse(m.Groups["lineNumber"].Value);

				return new StackFrame(fileName, lineNumber);
			}
			else
				return null;
		}

		#endregion

	}
}
