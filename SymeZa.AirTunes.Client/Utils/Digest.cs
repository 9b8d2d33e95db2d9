using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SymeZa.AirTunes
{
	/// <summary>
	/// HTTP Digest (MD5, RFC 2617) as sender and receiver use it for a speaker password.
	/// </summary>
	public static class Digest
	{
		public static string Response(string username, string realm, string password, string method, string uri, string nonce, bool lowercase)
		{
			string ha1 = Md5Hex(username + ":" + realm + ":" + password, lowercase);
			string ha2 = Md5Hex(method + ":" + uri, lowercase);
			return Md5Hex(ha1 + ":" + nonce + ":" + ha2, lowercase);
		}

		/// <summary>
		/// The name="value" pairs of a Digest header.
		/// </summary>
		public static Dictionary<string, string> Parameters(string header)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match match in Regex.Matches(header ?? "", "(\\w+)=\"([^\"]*)\""))
			{
				parameters[match.Groups[1].Value] = match.Groups[2].Value;
			}
			return parameters;
		}

		private static string Md5Hex(string text, bool lowercase)
		{
			using (MD5 md5 = MD5.Create())
			{
				string hex = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
				return lowercase ? hex.ToLowerInvariant() : hex;
			}
		}
	}
}
