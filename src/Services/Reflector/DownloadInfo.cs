/*
 * State for one asynchronous web download: a 1024-byte read buffer, data kept in either a fixed
 * array or an ArrayList, the expected length and bytes processed, the request and response stream,
 * and the progress and error callbacks.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;

namespace TestDriven.Services.Reflector
{

	public class DownloadInfo
	{
		private const int BufferSize = 1024;
		public byte[] BufferRead;
		public bool useFastBuffers;
		public byte[] dataBufferFast;
		public ArrayList dataBufferSlow;
		public int dataLength;
		public int bytesProcessed;
		public bool isFailed;
		public WebRequest Request;
		public Stream ResponseStream;
		public DownloadProgressHandler ProgressCallback;
		public DownloadExceptionHandler ExceptionCallback;
		
		public DownloadInfo()
		{
			BufferRead = new byte[BufferSize];
			Request = null;
			dataLength = -1;
			bytesProcessed = 0;
			useFastBuffers = true;
		}
    }
}
