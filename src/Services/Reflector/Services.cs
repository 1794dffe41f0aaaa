using System;

namespace TestDriven.Services.Reflector
{
	/// <summary>
	/// Used to get notification of download process
	/// </summary>
	public delegate void DownloadProgressHandler(int bytesRead, int totalBytes);
	
	/// <summary>
	/// Used to notify when download is complete
	/// </summary>
	public delegate void DownloadCompleteHandler(byte[] dataDownloaded);

	/// <summary>
	/// Used to notify when an exception has occured during the download progress
	/// </summary>
	public delegate void DownloadExceptionHandler(Exception ex);
}
