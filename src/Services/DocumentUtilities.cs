/*
 * Saves every open DTE document with unsaved changes, tracing and skipping any document whose
 * access throws InvalidCastException.
 */
using EnvDTE;
using System;
using System.Diagnostics;

namespace TestDriven.Services {
	class DocumentUtilities {
		internal static void SaveDocuments(DTE dte) {
			Documents documents = dte.Documents;
			int documentCount = documents.Count;
			for (int i = 0; i < documentCount; ++i) {
				try {
					// DTE collections are 1-based, hence i+1.
					Document document = documents.Item(i+1);
					if (document != null && !document.Saved) {
						document.Save(null);
					}
				} catch(InvalidCastException iex) {
					Trace.WriteLine(iex);
				}
			}
		}
	}
}
