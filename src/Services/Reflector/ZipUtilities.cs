/*
 * Extracts one named zip entry with SharpZipLib, reading it wholly into memory before writing the
 * bytes to the target file.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

namespace TestDriven.Services.Reflector
{
	class ZipUtilities
	{
		internal static void UnzipFile(string zip, string entry, string file)
		{
			using (ZipFile z = new ZipFile(zip))
			{
				ZipEntry testZipEntry = z.GetEntry(entry);

				int size = (int)testZipEntry.Size;
				byte[] data = new byte[size];

				using (Stream stream = z.GetInputStream(testZipEntry)) 
				{
					int pos = 0;
					// Stream.Read can return fewer bytes than asked, so reading repeats until the
					// entry's full size is filled.
					while (pos < size) 
						pos += stream.Read(data, pos, size - pos);
				}

				// Create truncates a file that is already there.
				using (Stream stream = System.IO.File.Create(file)) 
				{
					stream.Write(data, 0, size);
				}
			}
		}
	}
}
