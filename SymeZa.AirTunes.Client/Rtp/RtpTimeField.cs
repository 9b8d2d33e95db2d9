using System;

namespace SymeZa.AirTunes.Client.Rtp {

	//	As per RFC 3550
	struct RtpTimeField {

		public uint Integer;
		public uint Fraction;

		//	Epoch constructor
		public RtpTimeField (TimeSpan span)
		{
			// Only spans counted from 1970 are meaningful here, since the 1900 offset is added
			// below.
			double fullValue = span.TotalSeconds;
			
			//	Values
			double integerValue = (long)fullValue;
			double fractionValue = fullValue - integerValue;
			
			//	Add to epoch the number of seconds since 1900
			integerValue += RtpHelper.SecondsFrom1900To1970;
			
			//	Multiply -- for bitwaise shifting
			fractionValue *= RtpHelper.MaxUintPlus1;
			
			//	Convert
			Integer = (uint)integerValue;
			// Scaling by 2^32 turns 0.5 seconds into a fraction of 2147483648.
			Fraction = (uint)fractionValue;
		}

		//	To timespan
		public TimeSpan Time {
			get {
				double timeSpan = 0;
			
				// Reverses the constructor: fraction over 2^32 plus whole seconds, minus the 1900
				// offset.
				timeSpan += Fraction / RtpHelper.MaxUintPlus1;
				timeSpan += Integer;
				timeSpan -= RtpHelper.SecondsFrom1900To1970;
				
				return TimeSpan.FromSeconds (timeSpan);
			}
		}

	}

}
