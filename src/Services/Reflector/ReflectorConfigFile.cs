/*
 * Keeps a text file of bracketed section header lines, each followed by value lines, as a table
 * from the header to its list of values. Load replaces the table with the file's contents,
 * SetValue and ClearSection edit it in memory, and Save rewrites the whole file from it. Save
 * writes only what is in memory, so Load must run first if the existing entries are to be kept.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;

namespace TestDriven.Services.Reflector
{
	public class ReflectorConfigFile
	{
		/// <summary>
		/// Keys are the full header lines including brackets, such as "[A]", not "A". Values are
		/// StringCollection objects.
		/// </summary>
		private Hashtable sections;
		private string fileName;

		public ReflectorConfigFile(string fileName)
		{
			this.fileName = fileName;
			this.sections = new Hashtable();
		}

		public void Save()
		{
			using (StreamWriter writer = new StreamWriter(this.fileName, false))
			{
				// Hashtable order is not defined, so sections may be written in a different order
				// from the one they were read in.
				foreach (DictionaryEntry section in this.sections)
				{
					writer.WriteLine(section.Key);
					StringCollection values = 
						(StringCollection)section.Value;
					foreach (string value in values)
					{
						writer.WriteLine(value);
					}
					// The blank line between sections is skipped again by Load.
					writer.WriteLine();
				}
				writer.Flush();
				writer.Close();
			}
		}

		public void Load()
		{
			this.sections.Clear();

			// load the Reflector config file
			using (StreamReader reader = new StreamReader(this.fileName))
			{
				string line = reader.ReadLine();
				string currentSection = null;
				StringCollection currentValues = null;
				while (line != null)
				{
					// A non-empty line is stored under the most recent header. Before the first
					// header, currentValues is still null.
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						// this is a section line
						if (currentSection != null)
						{
							// Hashtable.Add throws ArgumentException if a header appears twice in
							// the file.
							this.sections.Add(currentSection,currentValues);
						}
						currentSection = line;
						currentValues = new StringCollection();
					}
					else if (line.Length > 0)
					{
						currentValues.Add(line);
					}
					// otherwise we ignore it
					line = reader.ReadLine();

				}
				if (currentSection != null)
				{
					// Stores the last section, since no later header triggers the Add.
					this.sections.Add(currentSection,currentValues);
				}
				reader.Close();
			}
		}

		public bool HasSection(string sectionName)
		{
			return this.sections.ContainsKey(sectionName);
		}

		public void SetValue(string sectionName, string entryValue)
		{
			StringCollection currentValues = null;
			if (!this.HasSection(sectionName))
			{
				currentValues = new StringCollection();
			}
			else 
			{
				currentValues = (StringCollection)this.sections[sectionName];
			}

			// add the value if it doesn't already exist
			if (! currentValues.Contains(entryValue))
			{
				currentValues.Add(entryValue);
			}

			// store it
			this.sections[sectionName] = currentValues;
		}

		public void ClearSection(string sectionName)
		{
			if (this.HasSection(sectionName))
			{
				this.sections.Remove(sectionName);
			}
		}
	}
}
