/*
 * Answers RTP timing requests: each accepted packet is parsed, its sender's sent time is moved
 * into ReferenceTime, the current time is stamped as both received and sent time, and the packet
 * goes back to its source. Instances are cached per key in a static dictionary, and the public
 * SharedListener() returns the one keyed "Airfoil".
 */
using System.Collections.Generic;
using System.Net;
using SymeZa.AirTunes.Client.Stats;

using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Rtp
{
	class TimingListener : RtpConnection
	{
		private static Dictionary<string, TimingListener> mSharedListeners =
			new Dictionary<string, TimingListener>();

		const byte kRTPTimingPayloadSendType = 0x53; // 83
		const byte kRTPTimingPayloadRecvType = 0x52; // 82

		/// <summary>
		/// Run() is called during construction, so the first SharedListener lookup for a key is
		/// what runs it.
		/// </summary>
		private TimingListener() 
		{
			Run();
		}


		private static TimingListener SharedListener(string key)
		{
			if (!mSharedListeners.ContainsKey(key))
				mSharedListeners[key] = new TimingListener();

			return mSharedListeners[key];
		}

		public static TimingListener SharedListener()
		{
			return SharedListener("Airfoil");
		}

		protected override void HandlePacket(System.Net.IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData)
		{
			// Requests without the marker bit are dropped before any statistics event is posted.
			if (header.Marker == false)
			{
				Logger.Write("Timing listener: rejected packet");
				return;
			}

			StatisticsManager.SharedManager().PostEvent(StatisticsEvent.PacketReceived, "Timing", remoteEndPoint.Address);

			Logger.Write(LogVerbosity.Verbose, "Timing listener received packet from {0}", remoteEndPoint);
			// Read once up front, so ReceivedTime and SentTime below carry the same value.
			RtpTimeField now = new RtpTimeField(RtpTiming.Now);

			TimingPacket sentPacket = TimingPacket.PacketFromData(header, packetData);
			if (sentPacket == null)
			{
				Logger.Write("Got malformed timing packet from {0}", remoteEndPoint);
				return;
			}

			sentPacket.ReferenceTime = sentPacket.SentTime;

			sentPacket.ReceivedTime = now;
			sentPacket.SentTime = now;

			header.PayloadType = kRTPTimingPayloadSendType;

			byte[] packetBytes = sentPacket.PacketData;

			int bytesSent = Send(packetBytes, remoteEndPoint);

			if (bytesSent != packetBytes.Length)
				Logger.Write("Timing packet didn't send packets correctly {0} vs {1}", packetData.Length, bytesSent);
		}

		/// <summary>
		/// Only the receive type 0x52 is accepted for handling.
		/// </summary>
		protected override bool AcceptsPayloadType(byte payloadType)
		{
			return (payloadType == kRTPTimingPayloadRecvType);
		}

		protected override int PreferredPort
		{
			get
			{
				return 6002;
			}
		}
	}
}
