/*
 * Downloads a URL into a byte array while the calling thread blocks on a shared ManualResetEvent
 * and the asynchronous WebRequest callbacks do the work. Download starts the request.
 * onResponseCallback sizes the buffer from Content-Length and starts the first read. Each
 * onReadCallBack appends one chunk and queues the next read, until a zero-byte read closes the
 * stream and releases the waiting caller; a failure or a cancel releases it too, with no data.
 * Per-download state travels in the DownloadInfo passed as the async state, while the event and
 * the cancel flag are shared by every call on the instance.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections;

namespace TestDriven.Services.Reflector
{
	/// <summary>
	/// Downloads a file from the web.
	/// </summary>
	public class WebDownload
	{
		/// <summary>
		/// Each BeginRead asks for at most this many bytes.
		/// </summary>
		private const int BUFFER_SIZE = 1024; // 2 ^ 10 = 1,024 bytes

		/// <summary>
		/// Set by the callbacks once the stream ends, fails or is cancelled; Download blocks on it,
		/// so it is reset at the start of every call.
		/// </summary>
		public ManualResetEvent manualResetEvent = new ManualResetEvent(false);
		/// <summary>
		/// Checked at the start of each read callback; once set, the chain of reads stops without
		/// queuing another read.
		/// </summary>
		private bool isCancelled = false;

		public byte[] Download(string url, DownloadProgressHandler progressCallback, DownloadExceptionHandler exceptionCallback)
		{
			manualResetEvent.Reset();
			isCancelled = false;

			Uri baseUriLocation = new Uri(url);
			WebRequest request = WebRequest.Create(baseUriLocation);

			DownloadInfo info = new DownloadInfo();
			info.Request = request;
			info.ProgressCallback += progressCallback;
			info.ExceptionCallback += exceptionCallback;

			request.BeginGetResponse( new AsyncCallback(onResponseCallback), info );

			// Blocks until a callback sees a zero-byte read, a failure or a cancel and sets the
			// event; the callbacks run on other threads.
			manualResetEvent.WaitOne();
			if (info.isFailed || isCancelled)
				return null;
			// The preallocated array is returned as it is; when Content-Length was missing,
			// invalid or exceeded, the bytes gathered one by one in the ArrayList are copied into
			// a new array.
			if (info.useFastBuffers)
			{
				return info.dataBufferFast;
			}
			else
			{
				byte[] data = new byte[info.dataBufferSlow.Count];
				for(int i = 0; i < info.dataBufferSlow.Count; i++)
				{
					data[i] = (byte)info.dataBufferSlow[i];
				}

				return data;
			}
		}

		/// <summary>
		/// Only sets the flag; the next read callback closes the stream and returns without
		/// reading further.
		/// </summary>
		public void CancelDownload()
		{
			isCancelled = true;
		}

		private void onResponseCallback(IAsyncResult ar)
		{
			DownloadInfo info = (DownloadInfo)ar.AsyncState;
			try
			{
				WebRequest request = info.Request;
				WebResponse response = request.EndGetResponse(ar);

				string contentLengthResponse = response.Headers["Content-Length"];
				int contentLength;
				// A present, parsable, non-negative Content-Length lets the whole body go into one
				// preallocated array, e.g. '2048' gives a 2048-byte buffer; a missing header or
				// '-1' falls back to the growable list.
				if(contentLengthResponse != null && int.TryParse(contentLengthResponse, out contentLength) && contentLength >= 0)
				{
					info.dataLength = contentLength;

					info.dataBufferFast = new byte[info.dataLength];
				}
				else
				{
					info.useFastBuffers = false;
					info.dataBufferSlow = new ArrayList(BUFFER_SIZE);
				}

				Stream response_stream = response.GetResponseStream();
				info.ResponseStream = response_stream;
				response_stream.BeginRead(info.BufferRead, 0, BUFFER_SIZE, 
					new AsyncCallback(onReadCallBack), info);
			}
			catch (Exception exception)
			{
				// Failures go to the exception callback when one is set and are otherwise rethrown
				// on the callback thread.
				if(info != null && info.ExceptionCallback != null)
					info.ExceptionCallback(exception);
				else
					throw;
				info.isFailed = true;
				manualResetEvent.Set();
			}
		}

		private void onReadCallBack( IAsyncResult asyncResult )
		{
			DownloadInfo info = (DownloadInfo)asyncResult.AsyncState;
			if( isCancelled == true )
			{
				info.ResponseStream.Close();
				manualResetEvent.Set();
				return;
			}

			try
			{
				Stream reader = info.ResponseStream;
				int bytesRead = reader.EndRead( asyncResult );

				if( bytesRead > 0 )
				{
					// The first chunk reports a zero-progress call before any bytes are counted.
					if( info.bytesProcessed == 0 && info.ProgressCallback != null )
						info.ProgressCallback(0, info.dataLength);

					// If the server sends more than the declared length, the bytes so far move
					// into a list and the rest of the download uses it; e.g. 1000 declared, 900
					// processed and 200 read gives 1100 > 1000.
					if(info.useFastBuffers && info.bytesProcessed + bytesRead > info.dataBufferFast.Length)
					{
						ArrayList dataBufferSlow = new ArrayList(info.bytesProcessed + bytesRead);
						for(int i = 0; i < info.bytesProcessed; i++)
						{
							dataBufferSlow.Add(info.dataBufferFast[i]);
						}
						info.dataBufferSlow = dataBufferSlow;
						info.useFastBuffers = false;
					}

					if(info.useFastBuffers)
					{
						Array.Copy(info.BufferRead, 0, info.dataBufferFast, info.bytesProcessed, bytesRead);		
					}
					else
					{
						for(int i=0; i < bytesRead; i++)
						{
							info.dataBufferSlow.Add(info.BufferRead[i]);
						}
					}

					info.bytesProcessed += bytesRead;
					if( info.ProgressCallback != null )
						info.ProgressCallback(info.bytesProcessed, info.dataLength);

					// Queues the next chunk with this same callback, so reads run one at a time
					// and in order.
					reader.BeginRead( info.BufferRead, 0, BUFFER_SIZE,new AsyncCallback(onReadCallBack), info );
				}
				else
				{
					// A zero-byte read marks the end of the stream: the stream is closed and the
					// waiting Download call released.
					reader.Close();
					manualResetEvent.Set();
				}
			}
			catch (Exception exception)
			{
				if(info != null && info.ExceptionCallback != null)
					info.ExceptionCallback(exception);
				else
					throw;
				info.ResponseStream.Close();
				info.isFailed = true;
				manualResetEvent.Set();
			}
		}
	}
}
