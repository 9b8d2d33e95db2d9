/*
 * Property-list number that is either a long integer or a double real, tagged by mNumberType. Only
 * the field that matches the tag is rendered. Setting Integer or Real switches the tag. Parse
 * reads text according to the current tag, so the number must be given the right type before
 * parsing.
 */
using System;
using System.Globalization;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLNumber : PLElement
	{
		public enum PLNumberType
		{
			PLNumberIntegerType,
			PLNumberRealType
		}

		private long mNumberInteger;
		private double mNumberReal;
		private PLNumberType mNumberType;

		public PLNumber() {
			mNumberType = PLNumberType.PLNumberIntegerType;
			mNumberInteger = 0;
		}

		/// <summary>
		/// The type chosen here decides whether Parse reads a long or a double; the value starts at
		/// zero.
		/// </summary>
		public PLNumber(PLNumberType type) {
			mNumberType = type;
			mNumberInteger = 0;
		}

		public PLNumber(long number) {
			mNumberType = PLNumberType.PLNumberIntegerType;
			mNumberInteger = number;
		}

		public PLNumber(double number) {
			mNumberType = PLNumberType.PLNumberRealType;
			mNumberReal = number;
		}

		public PLNumberType Type
		{
			get { return mNumberType; }
		}

		public long Integer
		{
			get { return mNumberInteger; }
			set
			{
				mNumberType = PLNumberType.PLNumberIntegerType;
				mNumberInteger = value;
			}
		}

		public double Real
		{
			get { return mNumberReal; }
			set
			{
				mNumberType = PLNumberType.PLNumberRealType;
				mNumberReal = value;
			}
		}
		public override string ToString()
		{
			if (mNumberType == PLNumberType.PLNumberRealType) {
				// The invariant culture keeps the decimal point as "." whatever the machine's
				// locale.
				return "<real>" + mNumberReal.ToString(CultureInfo.InvariantCulture) + "</real>";
			} else {
				return "<integer>" + mNumberInteger.ToString(CultureInfo.InvariantCulture) + "</integer>";
			}
		}
		public string ElementName
		{
			get
			{
				if (mNumberType == PLNumberType.PLNumberRealType)
					return "real";
				else
					return "integer";
			}
		}
		public string ElementString
		{
			get {
				if (mNumberType == PLNumberType.PLNumberRealType) {
					return mNumberReal.ToString(CultureInfo.InvariantCulture);
				} else {
					return mNumberInteger.ToString(CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>
		/// With the integer type, the text "3.5" throws FormatException; with the real type it
		/// gives 3.5. Out-of-range text throws OverflowException.
		/// </summary>
		public void Parse(string value)
		{
			if (mNumberType == PLNumberType.PLNumberIntegerType)
				mNumberInteger = Int64.Parse(value, CultureInfo.InvariantCulture);
			else
				mNumberReal = Double.Parse(value, CultureInfo.InvariantCulture);
		}
	}
}
