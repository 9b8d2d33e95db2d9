/*
 * Serialises one RTSP reply. The constructor fixes the status, reason, extra headers and optional
 * body, CSeq is set afterwards, and Data turns all of them into the bytes to send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SymeZa.AirTunes.Server.Rtsp
{
	internal class RtspResponse
	{
		private int mStatus;
		private string mReasonPhrase;
		private Dictionary<string, string> mHeaders;
		private byte[] mBody;
		private string mCSeq;

		public RtspResponse(int status, string reasonPhrase, Dictionary<string, string> headers, byte[] body = null)
		{
			mStatus = status;
			mReasonPhrase = reasonPhrase;
			// A null headers argument becomes an empty map, so Data can always enumerate it.
			mHeaders = headers ?? new Dictionary<string, string>();
			mBody = body;
		}

		public string ReasonPhrase
		{
			get { return mReasonPhrase; }
		}

		/// <summary>
		/// The sender matches replies to its requests by this number.
		/// </summary>
		public string CSeq
		{
			get { return mCSeq; }
			set { mCSeq = value; }
		}

		public byte[] Data
		{
			get
			{
				StringBuilder head = new StringBuilder();
				head.AppendFormat(CultureInfo.InvariantCulture, "RTSP/1.0 {0} {1}\r\n", mStatus, mReasonPhrase);
				// For status 200 "OK", CSeq "3", no headers and no body, Data yields "RTSP/1.0 200
				// OK\r\nCSeq: 3\r\n\r\n".
				if (mCSeq != null)
				{
					head.Append("CSeq: ").Append(mCSeq).Append("\r\n");
				}
				foreach (KeyValuePair<string, string> header in mHeaders)
				{
					head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
				}
				// Content-Length appears only when there is a body, and an empty array still gives
				// "Content-Length: 0".
				if (mBody != null)
				{
					head.AppendFormat(CultureInfo.InvariantCulture, "Content-Length: {0}\r\n", mBody.Length);
				}
				head.Append("\r\n");

				MemoryStream data = new MemoryStream();
				byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
				data.Write(headBytes, 0, headBytes.Length);
				if (mBody != null)
				{
					data.Write(mBody, 0, mBody.Length);
				}
				return data.ToArray();
			}
		}
	}
}
