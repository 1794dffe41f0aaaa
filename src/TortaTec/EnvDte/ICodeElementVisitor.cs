/*
 * Visitor callbacks for walking a solution's code model: one per element kind, plus one for
 * exceptions, each returning a bool.
 */
using System;
using EnvDTE;

namespace TortaTec.EnvDte
{
	internal interface ICodeElementVisitor
	{
		bool Visit	(Project project);
		bool Visit	(ProjectItem projectItem);
		bool Visit	(CodeNamespace codeNamespace);
		bool Visit	(CodeClass codeClass);
		bool Visit	(CodeInterface codeInterface);
		bool Visit	(CodeFunction codeFunction);

		bool Visit	(Exception e);
	}
}
