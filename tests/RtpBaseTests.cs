using System;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Client.Utils;
using Xunit;

namespace SymeZa.Tests
{
	public class RtpBaseTests
	{
		[Fact]
		public void HeaderRoundTripsAndRejectsShortPacket()
		{
			RtpHeader header = new RtpHeader();
			header.PayloadType = 0x54;
			header.Marker = true;
			header.Extension = true;
			header.SequenceNumber = 0xBEEF;

			byte[] data = header.PacketData;
			Assert.Equal(new byte[] { 0x90, 0xD4, 0xBE, 0xEF }, data);

			RtpHeader parsed = RtpHeader.PacketFromData(data);
			Assert.Equal(0x54, parsed.PayloadType);
			Assert.True(parsed.Marker);
			Assert.True(parsed.Extension);
			Assert.Equal(0xBEEF, parsed.SequenceNumber);

			Assert.Null(RtpHeader.PacketFromData(new byte[] { 0x80, 0x60, 0x00 }));
		}

		[Fact]
		public void RingBufferRefusesOverflowAndReadsWhatItHolds()
		{
			RingBuffer<short> buffer = new RingBuffer<short>(4);
			buffer.Write(new short[] { 1, 2, 3 });
			Assert.Throws<NotEnoughRoomInBufferException>(() => buffer.Write(new short[] { 4, 5 }));

			Assert.Equal(new short[] { 1, 2 }, buffer.ReadMin(2));
			// The write wraps around the end of the storage.
			buffer.Write(new short[] { 4, 5, 6 });
			Assert.Equal(new short[] { 3, 4, 5, 6 }, buffer.ReadMin(10));
			Assert.Empty(buffer.ReadMin(10));
		}

		[Fact]
		public void TimeFieldCountsFrom1900WithBinaryFraction()
		{
			RtpTimeField field = new RtpTimeField(TimeSpan.FromSeconds(1.5));
			Assert.Equal(2208988801u, field.Integer);
			Assert.Equal(0x80000000u, field.Fraction);
			Assert.Equal(1.5, field.Time.TotalSeconds, 6);
		}
	}
}
