/*
 * Loads the embedded 'Icons.resources' set once in the static constructor. Each static property
 * looks up one image by name in it and casts it to Image.
 */
using System;
using System.Drawing;
using System.Resources;

namespace TestDriven.Services
{
	public class Icons
	{
		private static ResourceSet __resourceSet;
		static Icons() {
			Type t = typeof(Icons);
			// The resource name is scoped by the namespace of the Icons type.
			using (System.IO.Stream stream = t.Assembly.GetManifestResourceStream(
					t, "Icons.resources")) {
				__resourceSet = new ResourceSet(stream);
			}
		}

		public static Image Images {
			get {
				return (Image) __resourceSet.GetObject("Images.tif");
			}
		}
		public static Image Help {
			get {
				return (Image) __resourceSet.GetObject("Help.bmp");
			}
		}
		public static Image Details {
			get {
				return (Image) __resourceSet.GetObject("Details.bmp");
			}
		}
		public static Image Open {
			get {
				return (Image) __resourceSet.GetObject("Open.bmp");
			}
		}
		public static Image GoToDefinition {
			get {
				return (Image) __resourceSet.GetObject("GoToDefinition.bmp");
			}
		}
	}
}
