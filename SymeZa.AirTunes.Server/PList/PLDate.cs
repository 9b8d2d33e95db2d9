/*
 * Property-list date node. Output is converted to UTC, written in the sortable "s" pattern and
 * given a Z suffix; Parse accepts any of five patterns and adjusts the result to UTC.
 */
using System;
using System.Globalization;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLDate : PLElement
	{
		private DateTime mDate;

		public PLDate()
		{
			// The default is the current local time.
			mDate = DateTime.Now;
		}

		public PLDate(DateTime date)
		{
			mDate = date;
		}

		public DateTime Date
		{
			get { return mDate; }
			set { mDate = value; }
		}

		public override string ToString()
		{
			return "<date>" + mDate.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z</date>";
		}
		public string ElementName
		{
			get { return "date"; }
		}
		public string ElementString
		{
			get { return mDate.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z"; }
		}

		public void Parse(string value)
		{
			string[] datePatterns	= new string[] { "r", "s", "u", "yyyyMMddTHHmmss", "yyyy-MM-ddTHH:mm:ssZ" };
			// ParseExact throws FormatException when no pattern matches.
			this.Date				= DateTime.ParseExact(value, datePatterns, null, DateTimeStyles.AdjustToUniversal);
		}
	}
}
