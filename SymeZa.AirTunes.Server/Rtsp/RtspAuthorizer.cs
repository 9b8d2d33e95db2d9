using System;
using System.Collections.Generic;
using SymeZa.AirTunes.Server.Properties;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// Checks a request's Digest answer against the receiver's password setting. With no password
	/// set every request is authorized.
	/// </summary>
	internal static class RtspAuthorizer
	{
		private const string kRealm = "raop";
		private static List<string> mNonces = new List<string>();

		public static bool IsRequestAuthorized(RtspRequest request)
		{
			string password = Settings.Default.Password;
			if (String.IsNullOrEmpty(password))
			{
				return true;
			}

			Dictionary<string, string> answer = Digest.Parameters(request.GetHeaderValue("Authorization"));
			string username, nonce, uri, response;
			if (!answer.TryGetValue("nonce", out nonce) || !answer.TryGetValue("response", out response) ||
				!answer.TryGetValue("uri", out uri))
			{
				return false;
			}
			answer.TryGetValue("username", out username);

			lock (mNonces)
			{
				if (!mNonces.Contains(nonce))
				{
					return false;
				}
			}

			// Senders write the hashes in either hex case, and the case of the inner hashes
			// changes the outer one.
			foreach (bool lowercase in new bool[] { true, false })
			{
				string expected = Digest.Response(username, kRealm, password, request.Method, uri, nonce, lowercase);
				if (String.Equals(expected, response, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		public static Dictionary<string, string> GenerateUnauthorizedHeaders()
		{
			string nonce = Guid.NewGuid().ToString("N");
			lock (mNonces)
			{
				mNonces.Add(nonce);
			}

			Dictionary<string, string> headers = new Dictionary<string, string>();
			headers.Add("WWW-Authenticate", String.Format("Digest realm=\"{0}\", nonce=\"{1}\"", kRealm, nonce));
			return headers;
		}
	}
}
