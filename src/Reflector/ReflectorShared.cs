/*
 * Declares a single string constant naming a main-window variable.
 */
namespace TestDriven.Reflector {
	internal class ReflectorShared {
		public const string WINDOW_HANDLE_VARIABLE_NAME = "DTE_MainWindow";
	}
}
