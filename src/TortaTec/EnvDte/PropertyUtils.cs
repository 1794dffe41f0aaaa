/*
 * Static helpers for reading, dumping and copying EnvDTE property collections. Lookups catch any
 * exception and return null, so callers cannot tell a missing property from a failed read.
 * SaveProperties copies every name and value into a Hashtable, and LoadProperties writes them back
 * by name.
 */
using System;
using System.Collections;
using System.Diagnostics;
using EnvDTE;

namespace TortaTec.EnvDte {
	internal class PropertyUtils {
		private PropertyUtils() {
		}

		public static string GetPropertyString(Properties properties, string name) {
			Property property = GetProperty(properties, name);
			if (property == null)
				return null;
			// The value is cast, so a property that exists but holds a non-string value throws
			// InvalidCastException.
			return (string)property.Value;
		}
		
		public static Property GetProperty(Properties properties, string name) {
			try {
				return properties.Item(name);
			} catch (Exception) {
				return null;
			}
		}
		
		public static void DumpProperties(Properties properties) {
			foreach (Property property in properties) {
				Debug.WriteLine(property.Name + " = " + property.Value);
			}
		}
		
		public static IDictionary SaveProperties(Properties properties) {
			IDictionary dictionary = new Hashtable();
			foreach (Property property in properties) {
				dictionary[property.Name] = property.Value;
			}
			return dictionary;
		}
		
		public static void LoadProperties(Properties properties, IDictionary dictionary) {
			foreach (object key in dictionary.Keys) {
				try {
					properties.Item(key).Value = dictionary[key];
				} catch (Exception) {
					// A read-only property keeps its value; the others are still restored.
				}
			}
		}
	}
}
