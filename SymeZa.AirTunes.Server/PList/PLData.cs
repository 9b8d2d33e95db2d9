/*
 * Property-list data node holding raw bytes. They are written as Base64 with a line break every 76
 * characters and read back with FromBase64String, which throws FormatException on invalid text.
 */
using System;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLData : PLElement
	{
		private byte[] mData;

		public PLData()
		{
			// An empty array, so ToString never sees null by default.
			mData = new byte[0];
		}

		public PLData(byte[] data)
		{
			mData = data;
		}

		public byte[] Data
		{
			get {return mData;}
			set { mData = value; }
		}
		public override string ToString()
		{
			string base64String = System.Convert.ToBase64String(mData, Base64FormattingOptions.InsertLineBreaks);
			return "<data>" + System.Environment.NewLine + base64String + "</data>";
		}
		public string ElementName
		{
			get { return "data"; }
		}
		public string ElementString
		{
			get { return System.Convert.ToBase64String(mData, Base64FormattingOptions.InsertLineBreaks); }
		}

		public void Parse(string value)
		{
			mData = System.Convert.FromBase64String(value);
		}
	}
}
