using System;
using System.Globalization;

namespace SymeZa.AirTunes.Client.Rtsp
{
	/// <summary>
	/// A speaker answered a request with a status other than 200.
	/// </summary>
	[Serializable]
	public class RtspException : Exception
	{
		public RtspException(int statusCode, string requestMethod)
			: base(String.Format(CultureInfo.InvariantCulture, "{0} was answered with {1}", requestMethod, statusCode))
		{
			StatusCode = statusCode;
			RequestMethod = requestMethod;
		}

		public int StatusCode { get; private set; }

		public string RequestMethod { get; private set; }
	}

	/// <summary>
	/// The speaker wants a password, and none was given or the one given was refused.
	/// </summary>
	[Serializable]
	public class RtspAuthorizationException : RtspException
	{
		public RtspAuthorizationException(string requestMethod) : base(401, requestMethod) {}
	}
}
