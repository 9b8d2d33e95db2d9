using System;
using System.Collections.Generic;
using System.Text;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// One request from the sender: the request line, the headers and the body.
	/// </summary>
	internal class RtspRequest
	{
		private string mMethod;
		private Dictionary<string, string> mHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private byte[] mBody = new byte[0];

		public RtspRequest(string method)
		{
			mMethod = method;
		}

		public string Method
		{
			get { return mMethod; }
		}

		public byte[] Body
		{
			get { return mBody; }
			set { mBody = value; }
		}

		public string BodyString
		{
			get { return Encoding.UTF8.GetString(mBody); }
		}

		internal void SetHeaderValue(string name, string value)
		{
			mHeaders[name] = value;
		}

		/// <summary>
		/// Header names match whatever their case; null when the header is absent.
		/// </summary>
		public string GetHeaderValue(string name)
		{
			string value;
			return mHeaders.TryGetValue(name, out value) ? value : null;
		}
	}
}
