/*
 * Describes what a test run targets: a project, or a project item or code element together with a
 * cref. It finds the project behind the target and derives from that project both the assembly
 * path and, for one project kind, the browse URL.
 */
using System;
using System.Diagnostics;
using EnvDTE;
using TortaTec.EnvDte;

namespace TestDriven.Services
{
	public class TestTarget
	{
		private EnvDTE.Project project;
		private EnvDTE.ProjectItem projectItem;
		private EnvDTE.CodeElement codeElement;
		private string cref;
		
		private TestTarget()
		{
		}

		public TestTarget(EnvDTE.Project project)
		{
			this.project = project;
		}

		public TestTarget(EnvDTE.ProjectItem projectItem, string cref)
		{
			this.projectItem = projectItem;
			this.cref = cref;
		}

		public TestTarget(EnvDTE.CodeElement codeElement, string cref)
		{
			this.codeElement = codeElement;
			this.cref = cref;
		}

		public EnvDTE.Project Project
		{
			get { return project; }
		}

		public EnvDTE.ProjectItem ProjectItem
		{
			get { return projectItem; }
		}

		public EnvDTE.CodeElement CodeElement
		{
			get { return codeElement; }
		}

		public string Cref
		{
			get { return cref; }
		}

		public string GetAssemblyPath()
		{
			Project project = GetParentProject();
			if(project == null)
				throw new ApplicationException("Couldn't find parent project");

			return TortaTec.EnvDte.ProjectUtils.GetAssemblyPath(project);
		}

		/// <summary>
		/// Any failure, including a missing project, is traced and returned as null, unlike
		/// GetAssemblyPath, which throws.
		/// </summary>
		public string FindUrl()
		{
			try
			{
				Project project = GetParentProject();
				if(project == null)
					throw new ApplicationException("Couldn't find parent project");

				return findUrl(project);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
				return null;
			}
		}

		public Project GetParentProject()
		{
			// Each constructor sets only one source, so the first non-null field of project, item
			// and code element decides.
			if(project != null)
				return project;
			else if(projectItem != null)
				return projectItem.ContainingProject;
			else if(codeElement != null)
			{
				EnvDTE.ProjectItem projectItem = codeElement.ProjectItem;
				return projectItem.ContainingProject;
			}

			return null;
		}

		private static string findUrl(Project project)
		{
			// Only projects of this one kind GUID have BrowseURL looked up; other kinds return
			// null.
			if(project.Kind != "{E24C65DC-7377-472b-9ABA-BC803B73C61A}")
				return null;

			EnvDTE.Property p = project.Properties.Item("BrowseURL");
			if(p == null)
				return null;

			return (string)p.Value;
		}
	}
}
