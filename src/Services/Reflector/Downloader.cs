/*
 * Reads a three-line version file: two version strings and a download URL template. It then
 * fetches that URL through WebDownload and raises DownloadCompleted with the bytes. The template's
 * {Client} and {Version} placeholders are filled from the constructor arguments. Version, Version2
 * and DownloadUrl are set only after Download has read the file.
 */
using System;
using System.IO;
using System.Net;

namespace TestDriven.Services.Reflector
{
	public class Downloader {
		public event DownloadCompleteHandler DownloadCompleted;
		public event DownloadProgressHandler ProgressUpdated;
		public event DownloadExceptionHandler DownloadFailed;

		private string url = "http://downloads.example/dotnet/Reflector.version";
		private string clientName;
		private string clientVersion;
		private string version;
		private string version2;
		private string downloadUrl;
		private WebDownload webDownload;

		public string DownloadUrl { get { return downloadUrl; } }
		public string Version { get { return version; } }
		public string Version2 { get { return version2; } }

		public Downloader(string clientName, string clientVersion) {
			this.clientName = clientName;
			this.clientVersion = clientVersion;
		}

		public void Download() {
			using(WebClient webClient = new WebClient()) {
				try {
					Stream versionStream = webClient.OpenRead(url);
					using(StreamReader sr = new StreamReader(versionStream)) {
						version = sr.ReadLine();
						version2 = sr.ReadLine();
						downloadUrl = sr.ReadLine();

						downloadUrl = downloadUrl.Replace("{Client}", clientName);
						downloadUrl = downloadUrl.Replace("{Version}", clientVersion);
					}
				} catch(WebException ex) {
					// With no DownloadFailed handler, the WebException is swallowed and execution
					// goes on to the URL check.
					if (DownloadFailed != null) {
						DownloadFailed(ex);
						return;
					}
				}
			}
			
			// A null or empty URL skips the download and raises no event.
			if(downloadUrl != null && downloadUrl.Length > 0) {
				webDownload = new WebDownload();
				byte[] buffer = webDownload.Download(downloadUrl, ProgressUpdated, DownloadFailed);

				// WebDownload returns null on failure or cancel, so DownloadCompleted is not
				// raised in those cases.
				if (DownloadCompleted != null && buffer != null) {
					DownloadCompleted(buffer);
				}
			}
		}

		public void CancelDownload() {
			// Download blocks while fetching, so this takes effect only when called from another
			// thread after the WebDownload exists.
			if(webDownload != null)
				webDownload.CancelDownload();
		}
	}
}
