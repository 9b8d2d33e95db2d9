/*
 * Property-list string node. ToString escapes XML special characters with SecurityElement.Escape,
 * while ElementString and Parse pass the text through unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace SymeZa.AirTunes.Server.PList
{
	[SuppressMessage("Microsoft.Naming", "CA1724")]
	public class PLString : PLElement
	{
		[SuppressMessage("Microsoft.Maintainability", "CA1502")]
		private string mString;

		/// <summary>
		/// Leaves mString null until it is set.
		/// </summary>
		public PLString()
		{
			//default constructor
		}

		public PLString(string str) {
			mString = str;
		}

		public string String
		{
			get {return mString;}
			set {mString = value;}
		}

		public override string ToString()
		{
			return "<string>" + System.Security.SecurityElement.Escape(mString) + "</string>";
		}
		public string ElementName
		{
			get { return "string"; }
		}
		public string ElementString
		{
			get { return mString; }
		}

		public void Parse(string value)
		{
			this.String = value;
		}
	}
}
