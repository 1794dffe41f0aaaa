using System.Reflection;
using NUnitAddin;

[assembly: AssemblyTitle(NUnitAddinConstants.ASSEMBLY_TITLE)]
[assembly: AssemblyDescription(NUnitAddinConstants.ASSEMBLY_DESCRIPTION)]
[assembly: AssemblyCompany(NUnitAddinConstants.ASSEMBLY_COMPANY)]
[assembly: AssemblyProduct(NUnitAddinConstants.ASSEMBLY_PRODUCT)]
[assembly: AssemblyCopyright(NUnitAddinConstants.ASSEMBLY_COPYRIGHT)]
[assembly: AssemblyVersion("2.0.0.0")]
