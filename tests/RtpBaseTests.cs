/*
 * Checks the RTP building blocks: the four-byte header's bit layout and short-packet handling, and
 * the ring buffer's bounds and wrap-around. It also checks the shared control and timing
 * listeners' replies to a loopback speaker socket, port reuse after an RAUdpClient closes, and the
 * NTP-style time field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Client.IPNetworking;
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
			// 0x90 is version 2 (0x80) plus the extension bit (0x10). 0xD4 is the marker bit
			// (0x80) plus payload type 0x54. The sequence number follows big-endian.
			Assert.Equal(new byte[] { 0x90, 0xD4, 0xBE, 0xEF }, data);

			RtpHeader parsed = RtpHeader.PacketFromData(data);
			Assert.Equal(0x54, parsed.PayloadType);
			Assert.True(parsed.Marker);
			Assert.True(parsed.Extension);
			Assert.Equal(0xBEEF, parsed.SequenceNumber);

			// Three bytes are shorter than the header, so parsing returns null.
			Assert.Null(RtpHeader.PacketFromData(new byte[] { 0x80, 0x60, 0x00 }));
		}

		[Fact]
		public void RingBufferRefusesOverflowAndReadsWhatItHolds()
		{
			RingBuffer<short> buffer = new RingBuffer<short>(4);
			buffer.Write(new short[] { 1, 2, 3 });
			// Holding three of four, a two-sample write is refused, and the held samples stay as
			// they were, as the next read shows.
			Assert.Throws<NotEnoughRoomInBufferException>(() => buffer.Write(new short[] { 4, 5 }));

			Assert.Equal(new short[] { 1, 2 }, buffer.ReadMin(2));
			// The write wraps around the end of the storage.
			buffer.Write(new short[] { 4, 5, 6 });
			// Asking for 10 returns only the four samples held.
			Assert.Equal(new short[] { 3, 4, 5, 6 }, buffer.ReadMin(10));
			Assert.Empty(buffer.ReadMin(10));
		}

		/// <summary>
		/// A speaker added after audio has started, before the first periodic sync, gets its first
		/// sync at once; a short timing request is dropped and the next one answered; a closed
		/// client's port can be bound again.
		/// </summary>
		[Fact]
		public void ControlAndTimingListenersAnswerSpeakersAndFreeTheirPorts()
		{
			using (UdpClient speaker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				speaker.Client.ReceiveTimeout = 5000;
				IPEndPoint address = (IPEndPoint)speaker.Client.LocalEndPoint, from = null;
				ControlConnection control = ControlConnection.SharedListener();
				// The listener is shared, so it is reset before and after use. A packet list added
				// and an address added then removed still send that address its first sync at
				// once.
				control.Reset();
				control.AddPacketList(new List<RtpPacket>(), 0x10000000);
				control.AddAddress(address, null);
				control.RemoveAddress(address);
				control.Reset();
				byte[] sync = speaker.Receive(ref from);
				// The sync starts 0x90 0xD4: version 2 with the extension bit, and the marker with
				// payload type 0x54.
				Assert.Equal(new byte[] { 0x90, 0xD4 }, new[] { sync[0], sync[1] });

				IPEndPoint timing = new IPEndPoint(IPAddress.Loopback, TimingListener.SharedListener().Port);
				byte[] request = new byte[TimingPacket.kRTPTimingPacketSize];
				request[0] = 0x80;
				request[1] = 0xD2;
				// The 16-byte request is shorter than a timing packet and gets no reply. Only the
				// full-size one is answered, with type 0xD3 in the second byte.
				speaker.Send(request, 16, timing);
				speaker.Send(request, request.Length, timing);
				Assert.Equal(0xD3, speaker.Receive(ref from)[1]);
			}

			RAUdpClient client = new RAUdpClient(0);
			int port = client.Client.LocalEndPoint.Port;
			client.Close();
			// Binding the same port again succeeds once the first client is closed.
			new RAUdpClient(port).Close();
		}

		[Fact]
		public void TimeFieldCountsFrom1900WithBinaryFraction()
		{
			RtpTimeField field = new RtpTimeField(TimeSpan.FromSeconds(1.5));
			// 1.5 s after 1970 is 2208988800 s (1900 to 1970) plus 1 in the integer part. The
			// fraction 0x80000000 is half of 2^32.
			Assert.Equal(2208988801u, field.Integer);
			Assert.Equal(0x80000000u, field.Fraction);
			Assert.Equal(1.5, field.Time.TotalSeconds, 6);
		}
	}
}
