/*
 * Property-list boolean whose value is carried by the tag itself, true or false. It has no text
 * content, so ElementString is null and Parse always throws PListException.
 */
using System;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLBoolean : PLElement
	{
		private bool mBool;

		public PLBoolean()
		{
			mBool = false;
		}

		public PLBoolean(bool boolean) {
			mBool = boolean;
		}

		public bool Boolean
		{
			get {return mBool;}
			set {mBool = value;}
		}
		public override string ToString()
		{
			if (mBool) {
				return "<true />";
			} else {
				return "<false />";
			}
		}
		public string ElementName
		{
			get
			{
				if (mBool)
					return "true";
				else
					return "false";
			}
		}
		public string ElementString
		{
			get { return null; }
		}

		public void Parse(string value)
		{
			throw new PListException("Cannot parse a boolean!");
		}
	}
}
