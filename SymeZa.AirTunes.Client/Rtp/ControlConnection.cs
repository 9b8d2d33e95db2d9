/*
 * Runs the RTP control channel that keeps speakers in step with the audio stream and answers their
 * requests for lost packets. The audio path calls AddPacketList with each batch of sent packets
 * and the RTP timestamp reached. That call fills a bounded recovery list and arms syncing.
 * SendSyncIfNecessary then sends a sync to every registered remote address and updates local
 * speakers about once per 44100 samples. Incoming resend requests are matched against the recovery
 * list, and each hit goes back to the remote speaker that asked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using SymeZa.AirTunes.Client.Speakers;
using SymeZa.AirTunes.Client.Stats;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Rtp
{
	internal class ControlConnection : RtpConnection
	{
		protected override bool AcceptsPayloadType(byte payloadType)
		{
			return payloadType == kRTPResendPayloadType;
		}

		/// <summary>
		/// One instance per key, created on first request and never removed.
		/// </summary>
		private static Dictionary<string, ControlConnection> mSharedListeners = new Dictionary<string,ControlConnection>();
		
		
		private ulong mLastSyncTimestamp;
		/// <summary>
		/// Clock time matching mLastSyncTimestamp. It is null until the first SendSync after
		/// construction or Reset, and is then advanced by elapsed samples rather than re-read from
		/// the clock.
		/// </summary>
		private TimeSpan? mLastSyncRTPTime = null;
		/// <summary>
		/// Latest RTP timestamp from AddPacketList, the end of the audio sent so far.
		/// </summary>
		private ulong mTimestamp;

		private DateTime mLastSyncTimeDebug = DateTime.Now;
		
		/// <summary>
		/// Most recently sent packets, oldest first, kept to serve resend requests and guarded by
		/// locking the list itself.
		/// </summary>
		private List<RtpPacket> mRecoveryList = new List<RtpPacket>();
		
		private const byte kRTPSyncPayloadType = 0x54;
		private const byte kRTPResendPayloadType = 0x55;
		/// <summary>
		/// At 44100 samples per second this is one second between periodic syncs.
		/// </summary>
		private const uint kSyncInterval = 44100;
		private const int kRecoveryListSize = 1000;
		
		protected override int PreferredPort
		{
			get
			{
				return 6001;
			}
		}

		/// <summary>
		/// Set only once mTimestamp holds a supplied value; until then SendSyncToAddress sends
		/// nothing.
		/// </summary>
		private bool mHasTimestamp;
		
		private Dictionary<IPEndPoint, Speaker> mAddresses = new Dictionary<IPEndPoint, Speaker>();
		private List<LocalSpeaker> mLocalSpeakers = new List<LocalSpeaker>();
		
		private ControlConnection()
		{
			Run();
		}
		
		/// <summary>
		/// Creates the listener for a key on first use and returns that same instance afterwards.
		/// </summary>
		private static ControlConnection SharedListener(string key)
		{
			if(!mSharedListeners.ContainsKey(key))
			{
				mSharedListeners[key] = new ControlConnection();
			}
			return mSharedListeners[key];
		}
		
		public static ControlConnection SharedListener()
		{
			return SharedListener("Airfoil");
		}

		/// <summary>
		/// The next SendSync restarts its clock from RtpTiming.Now, and no sync goes out until
		/// AddPacketList supplies a new timestamp.
		/// </summary>
		public void Reset()
		{
			mLastSyncRTPTime = null;
			mLastSyncTimestamp = 0;
			mTimestamp = 0;
			mHasTimestamp = false;
		}
		
		public static TimeSpan DefaultLatency
		{
			get
			{
				return TimeSpan.FromSeconds(2.0);
			}
		}

		/// <summary>
		/// Drops the oldest entries first so the list holds at most kRecoveryListSize: with 900
		/// held and 200 added, the 100 oldest go and 1000 remain. A batch over the limit on its own
		/// removes every old entry and is kept whole.
		/// </summary>
		public void AddPacketList(IList<RtpPacket> extraPacketList, ulong finalTimestamp)
		{
			int totalCount;
			lock(mRecoveryList)
			{
				totalCount = mRecoveryList.Count + extraPacketList.Count;
				if(totalCount > kRecoveryListSize)
				{
					int howManyToRemove = Math.Min(totalCount - kRecoveryListSize, mRecoveryList.Count);
					mRecoveryList.RemoveRange(0, howManyToRemove);
				}
				
				mRecoveryList.AddRange(extraPacketList);
			}
			mTimestamp = finalTimestamp;
			// Keeps the store to mTimestamp from being moved after the store that sets
			// mHasTimestamp.
			Thread.MemoryBarrier();
			mHasTimestamp = true;
		}
		
		public void AddAddress(IPEndPoint remoteAddr, Speaker speaker)
		{
			lock(mAddresses)
			{
				mAddresses[remoteAddr] = speaker;
				// A first sync, with the extension bit, goes out at once; it is skipped if no
				// timestamp has arrived yet.
				SendSyncToAddress(remoteAddr, true);
			}
		}
		
		public void AddLocal(LocalSpeaker localSpeaker)
		{
			lock(mLocalSpeakers)
			{
				mLocalSpeakers.Add(localSpeaker);
			}
		}
		
		public void RemoveAddress(IPEndPoint remoteAddr)
		{
			lock(mAddresses)
			{
				mAddresses.Remove(remoteAddr);
			}
		}
		
		public void RemoveLocal(LocalSpeaker localSpeaker)
		{
			lock(mLocalSpeakers)
			{
				mLocalSpeakers.Remove(localSpeaker);
			}
		}

		public void SendSync()
		{
			// Samples since the previous sync: 44100 of them move the sync clock forward exactly
			// one second.
			ulong diff = mTimestamp - mLastSyncTimestamp;
			if(mLastSyncRTPTime == null)
			{
				mLastSyncRTPTime = RtpTiming.Now;
			}
			else
			{
				mLastSyncRTPTime = mLastSyncRTPTime + TimeSpan.FromSeconds(diff / 44100.0);
			}
			
			Logger.Write(2, "Sending sync {0} ({1}) (time since last: {2})", mTimestamp, diff, DateTime.Now - mLastSyncTimeDebug);
			Logger.Write(3, "Sync is at {0}, but we're really at {1} (diff: {2}).", mLastSyncRTPTime, RtpTiming.Now, mLastSyncRTPTime - RtpTiming.Now);

			// A computed clock more than a second from the real one is reset to RtpTiming.Now
			// instead of advanced further.
			if(Math.Abs((mLastSyncRTPTime.Value - RtpTiming.Now).TotalSeconds) > 1)
			{
				Logger.Write("Syncs floated: Sync at {0}, timing at {1}, diff: {2}. Jumping", mLastSyncRTPTime, RtpTiming.Now, mLastSyncRTPTime - RtpTiming.Now);
				mLastSyncRTPTime = RtpTiming.Now;
			}
			
			mLastSyncTimeDebug = DateTime.Now;
			
			lock(mAddresses)
			{
				foreach(KeyValuePair<IPEndPoint, Speaker> kvp in mAddresses)
				{
					SendSyncToAddress(kvp.Key, false);
				}
				SyncLocal(mTimestamp);
				// SendSyncIfNecessary measures the next interval from this value.
				mLastSyncTimestamp = mTimestamp;				
			}
		}
		
		private void SyncLocal(ulong timestamp)
		{
			// Timestamp now due to play, DefaultLatency behind the newest: 100000 - 88200 = 11800.
			ulong firstPacketTimestamp = timestamp - (ulong)(44100.0 * DefaultLatency.TotalSeconds);
			// SendSync, the only caller, has set this value just before.
			TimeSpan currentTimestamp = mLastSyncRTPTime.Value;
			
			lock(mLocalSpeakers)
			{
				foreach(LocalSpeaker speaker in mLocalSpeakers)
				{
					speaker.SetNowPlayingTimestamp(firstPacketTimestamp, currentTimestamp);
				}
			}
		}
		
		public void SendSyncIfNecessary()
		{
			// A sync goes out once at least kSyncInterval samples have been added since the last
			// one.
			if(mTimestamp - mLastSyncTimestamp >= kSyncInterval)
			{
				SendSync();
			}
		}
		
		private SyncPacket BuildSyncPacket(ulong timestamp, TimeSpan latency, bool first)
		{
			RtpHeader header = new RtpHeader();
			header.PayloadType = kRTPSyncPayloadType;
			header.Marker = true;
			header.SequenceNumber = 7;

			if(first)
			{
				header.Extension = true;
			}
			
			// Example: timestamp 100000 with 1.5 s latency gives NowTimestamp 100000 - 66150 =
			// 33850. The values are cut to 32 bits. Before the first periodic sync the timestamp is
			// now, as that sync would make it.
			return new SyncPacket(header)
			{
				NowTimestamp = (uint)timestamp - (uint)(44100.0 * latency.TotalSeconds),
				NextTimestamp = (uint)timestamp,
				CurrentTime = new RtpTimeField(mLastSyncRTPTime ?? RtpTiming.Now)
			};
		}
		
		/// <summary>
		/// The address must be in mAddresses, and the caller must hold its lock, as AddAddress and
		/// SendSync do; otherwise the indexer throws.
		/// </summary>
		private void SendSyncToAddress(IPEndPoint address, bool first)
		{
			if(!mHasTimestamp)
			{
				return;
			}
			
			// A remote speaker's adjustment is subtracted from the default, so 0.5 s gives a
			// latency of 1.5 s. Values beyond 10 s are logged but still used.
			TimeSpan extraLatency = TimeSpan.Zero;
			if(mAddresses[address] is RemoteSpeaker)
			{
				extraLatency = (mAddresses[address] as RemoteSpeaker).ControlConnectionExtraLatency;
				if(Math.Abs(extraLatency.TotalSeconds) > 10)
				{
					Logger.Write("Bad latency adjust value {0} for {1} {2}", extraLatency, address, mAddresses[address]);
				}
			}
			
			SyncPacket packet = BuildSyncPacket(mTimestamp, DefaultLatency - extraLatency, first);
			byte[] buf = packet.PacketData;
			
			Send(buf, address);
		}

		protected override void HandlePacket(IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData)
		{
			// Only packets with the marker bit are taken as resend requests; the base class has
			// already checked the payload type.
			if(!header.Marker)
			{
				Logger.Write("Control connection: rejected packet");
				return;
			}
			
			ResendPacket resend = ResendPacket.PacketFromData(header, packetData);
			if(resend == null)
			{
				Logger.Write("Got malformed recovery packet from {0}", remoteEndPoint);
				return;
			}
			
			lock(mAddresses)
			{
				Speaker speaker;
				try
				{
					speaker = mAddresses[remoteEndPoint];
				}
				catch(KeyNotFoundException)
				{
					Logger.Write("Got recovery packet for unknown address {0}", remoteEndPoint);
					return;
				}
				
				if(!(speaker is RemoteSpeaker))
				{
					Logger.Write("Got recovery packet from non-remote speaker {0}", speaker);
					return;
				}
				
				ushort currentSeqNum = resend.MissedSeqNum;
				ushort count = resend.Count;
				Logger.Write(2, "Got recovery packet from {0}({3}), requesting sequence number {1} count {2}", remoteEndPoint, currentSeqNum, count, speaker);
				
				// Each requested packet is counted under both categories; a count of 0 posts
				// nothing.
				for(int i=0; i != count; ++i)
				{
					StatisticsManager.SharedManager().PostEvent(StatisticsEvent.PacketReceived, "Audio", remoteEndPoint);
					StatisticsManager.SharedManager().PostEvent(StatisticsEvent.PacketReceived, "Audio recovery timing", remoteEndPoint);
				}
				
				ushort minSeqNum = ushort.MaxValue;
				ushort maxSeqNum = 0;
				uint totalFound = 0;
				lock(mRecoveryList)
				{
					foreach(RtpPacket packet in mRecoveryList)
					{
						// The RTP sequence number sits at byte offset 2 in network byte order, so
						// it is swapped before use.
						ushort seqNum = BitConverter.ToUInt16(packet.UnencryptedAudioData, 2);
						Endian.Swap(ref seqNum);
						
						minSeqNum = Math.Min(minSeqNum, seqNum);
						maxSeqNum = Math.Max(maxSeqNum, seqNum);

						// The difference wraps at 16 bits, so a range crossing 65535 still
						// matches: for a request at 65534 with count 4, packet 0 gives (ushort)(0
						// - 65534) = 2, which is below 4.
						if((ushort)(seqNum - currentSeqNum) < count)
						{
							Logger.Write(3, "Found sequence number {0} in cache, sending it.", seqNum);
							((RemoteSpeaker)speaker).ControlConnectionResendPacket(packet);	
							totalFound++;
						}
					}
				}
				
				// The logged min and max show which sequence window the recovery list covered.
				if(totalFound != count)
				{
					Logger.Write("Missed packets: couldn't find some requested packets, min seq num examined: {0}, max: {1}. Looking for {2}, {3}", minSeqNum, maxSeqNum, currentSeqNum, count);
				}
			}
		}
	}
}
