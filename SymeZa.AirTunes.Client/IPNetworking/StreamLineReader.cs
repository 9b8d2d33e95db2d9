using System;
using System.Net.Sockets;
using System.Text;

namespace SymeZa.AirTunes.Client.IPNetworking {

	//	Used for reading a stream line by line
	class StreamLineReader {

		NetworkStream mStream;
		/// <summary>
		/// Holds bytes received but not yet returned; null rather than empty when nothing is
		/// pending.
		/// </summary>
		byte[] mBuffer;
		SyncCloseSignaler mCloseSignaler;

		//	-------------------------
		public StreamLineReader (NetworkStream stream, SyncCloseSignaler closeSignaler)
		{
			mStream = stream;
			mCloseSignaler = closeSignaler;
		}

		//	-------------------------
		public String ReadLine ()
		{
			String line = null;
			// Each pass reads at most 4096 more bytes, so a long line takes several reads before
			// CRLF is found.
			while((line = ReadLineFromBuffer ()) == null) {
				try {
					ReadOnce ();
				} catch (System.IO.IOException) {
					// Only IO failures of the read are mapped here; ReadBytes lets them propagate
					// unchanged.
					throw new ConnectionClosedException ();
				}
			}

			return line;
		}

		//	-------------------------
		public byte[]  ReadBytes (int bytes)
		{
			//	Read enough data to satisfy the request
			while ((mBuffer == null ? 0 : mBuffer.Length) < bytes) {
				ReadOnce ();
			}
			
			//	Transfer the bytes that were requested
			byte[] requestedBytes = new byte[bytes];
			// Any bytes past the request stay buffered for the next ReadLine or ReadBytes call.
			Array.Copy (mBuffer, requestedBytes, bytes);
			
			//	Copy the remainder into a new array to hold next request 
			int newBufferSize = mBuffer.Length - bytes;
			if (newBufferSize > 0) {
				byte[] newBufferRemains = new byte[newBufferSize];
				Array.Copy (mBuffer, bytes, newBufferRemains, 0, newBufferSize);
				mBuffer = newBufferRemains;
			} else {
				mBuffer = null;
			}
			return requestedBytes;
		}

		//	-------------------------
		//	Gets a line from the buffer, removing it and its EOL mark from the buffer.  Returns null otherwise
		private String  ReadLineFromBuffer ()
		{
			String line = null;

			// The loop stops on the LF, so i is the LF index and the line excludes both CR and LF.
			if (mBuffer == null) return line;

			int i;
			byte lastByte = 0;
			bool found = false;
			for (i = 0; i < mBuffer.Length; i++) {

				//	EOL
				if (lastByte == 0x0D && mBuffer[i] == 0x0A) {
					found = true;
					break;
				}
				
				lastByte = mBuffer[i];
			}
			
			//	Got us out a line
			if (found) {

				//	Convert bytes to string
				int lineBytes = i - 1;
				// For "AB\r\n", i is 3, so lineBytes is 2 and decoding covers just "AB".
				line = Encoding.UTF8.GetString (mBuffer, 0, lineBytes);
				
				//	Copy the remainder into a new array for future reads
				int newBufferSize = mBuffer.Length - (lineBytes + 2);
				if (newBufferSize > 0) {
					byte[] newBuffer = new byte[newBufferSize];
					Array.Copy (mBuffer, (lineBytes + 2), newBuffer, 0, newBufferSize);
					mBuffer = newBuffer;
				} else {
					mBuffer = null;
				}
			}

			return line;
		}

		//	-------------------------
		//	Gets somemore data from the stream, appending to our buffer as neccesary
		private void ReadOnce ()
		{
			//	Blocking read (ugh)
			byte[] tempBuffer = new byte[4096];
			
			IAsyncResult asyncCb = mStream.BeginRead (tempBuffer, 0, tempBuffer.Length, SyncCloseSignaler.NothingAsyncCb, null);
			// Blocks until the read completes or the shared close signal fires.
			mCloseSignaler.WaitOnAsyncResult (asyncCb);
			
			// A zero-byte read means the peer closed; it is thrown as ConnectionClosedException.
			int readBytes = mStream.EndRead (asyncCb);

			//	Got something
			if (readBytes > 0 && mBuffer != null) {
				//	Copy the previous buffer
				byte[] newBuffer = new byte[mBuffer.Length + readBytes];
				Array.Copy (mBuffer, 0, newBuffer, 0, mBuffer.Length);
				
				//	Copy the new
				Array.Copy (tempBuffer, 0, newBuffer, mBuffer.Length, readBytes);
				mBuffer = newBuffer;
			
			//	Buffer doesn't already exist
			} else if (readBytes > 0){
			
				mBuffer = new byte[readBytes];
				Array.Copy (tempBuffer, mBuffer, readBytes);
			
			//	Closed
			} else if (readBytes == 0) {
				throw new ConnectionClosedException ();

			}
		}

	}
}
