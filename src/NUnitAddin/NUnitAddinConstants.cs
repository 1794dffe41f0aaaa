/*
 * Holds the add-in's registration strings (program identifier, description and friendly name) and
 * its assembly metadata strings. Being const, they are fixed at compile time and can be used as
 * attribute arguments.
 */
namespace NUnitAddin {
	/// <summary>
	/// AddInConstants
	/// </summary>
	internal class NUnitAddinConstants {
		public const string PROG_ID = "TestDriven.NET";
		public const string ADDIN_DESCRIPTION = "Point and Test for Visual Studio .NET";
		public const string ADDIN_FRIENDLY_NAME = "TestDriven.NET 2.0";

		public const string ASSEMBLY_TITLE = "TestDriven.NET 2.0";
		public const string ASSEMBLY_DESCRIPTION = "Point and Test for Visual Studio .NET";
		public const string ASSEMBLY_COMPANY = "TortaTec <support@vendor.example>";
		public const string ASSEMBLY_PRODUCT = "TestDriven.NET 2.0";
		public const string ASSEMBLY_COPYRIGHT = "Copyright (C) TortaTec 2002-2005";
	}
}
