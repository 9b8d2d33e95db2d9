using System.Diagnostics.CodeAnalysis;

namespace SymeZa.AirTunes.Server.Rtp
{
	/// <summary>
	/// Exists to deal with the fact that timestamps and sequence numbers can be inaccurate.
	/// Handles rollover and out-of-order packets
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
	internal class RtpTimestampFixer
	{
		private bool mGotFirstPacket;
		private uint mRolloverCount;
		private uint mBiggestTimestamp;

		public RtpTimestampFixer()
		{

		}

		public ulong FullTimestampForTimestamp(uint timestamp)
		{
			//Deal with rollover
			if (timestamp < mBiggestTimestamp && (mBiggestTimestamp - timestamp) > 0x7FFFFFFF)
			{
				// A drop of more than half the 32-bit range counts as a wrap, e.g. 0xFFFFFF00
				// followed by 0x00000100.
				mBiggestTimestamp = timestamp;
				mRolloverCount++;
			}

			// The rollover count forms the high 32 bits, so full timestamps keep rising across
			// wraps.
			ulong fullTimestamp = (((ulong)mRolloverCount) << 32) | timestamp;

			//Deal with timestamps that look large due to out-of-order arrival around rollover
			if(timestamp > mBiggestTimestamp || !mGotFirstPacket)
			{
				// Subtraction wraps in uint; a forward jump over half the range is a late packet
				// from before the last wrap, so it goes back one period, e.g. 0xFFFFFF00 after
				// 0x100.
				if ((timestamp - mBiggestTimestamp) <= 0x7FFFFFFF || !mGotFirstPacket)
				{
					mBiggestTimestamp = timestamp;
				}
				else
				{
					//Out-of-order packet. Timestamp is getting wrapping forward more than backwards to
					//at this point, so adjust.
					fullTimestamp -= 0x100000000;
				}
			}

			// The first packet sets the baseline whatever its value.
			mGotFirstPacket	= true;
			return fullTimestamp;
		}

		/// <summary>
		/// Due to rollover, need to use rollover-aware operations
		/// </summary>
		public static bool SeqNumLT(ushort a, ushort b)
		{
			// Wrapping subtraction: a is before b when a - b falls in the upper half, e.g. 65535
			// is before 1, since 65534 > 32767.
			ushort difference = (ushort)(a - b);
			return difference > 32767;
		}

		/// <summary>
		/// Due to rollover, need to use rollover-aware operations
		/// </summary>
		public static bool SeqNumGT(ushort a, ushort b)
		{
			return SeqNumLT(b, a);
		}
	}
}
