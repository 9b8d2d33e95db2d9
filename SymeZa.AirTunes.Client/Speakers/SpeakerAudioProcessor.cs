using System;
using System.Collections.Generic;
using System.Threading;
using SymeZa.AirTunes.Client.IPNetworking;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Speakers
{
	class SpeakerAudioProcessor : IDisposable
	{
		AudioRtpPacketizer mPacketizer;
		ulong mRTPTimestamp;
		SpeakerCabinet mSpeakerCabinet;

		readonly ulong kInitialTimestamp = 0x10000000;

		AudioBoard mAudioBoard;

		DateTime mLastAudioPacket;

		Thread mAudioThread;
		bool mThreadStop;

		uint mFlags;

		readonly int kAirTunesSilenceTimeout = 5;

		internal Dictionary<uint, RingBuffer<short>> BufferList { get { return mBufferList; } }

		RingBuffer<short> mRingBuffer;
		Dictionary<uint, RingBuffer<short>> mBufferList;
		
		public SpeakerAudioProcessor
			(SpeakerCabinet speakerCabinet, uint flags, AudioBoard board)
		{
			mSpeakerCabinet = speakerCabinet;
			mAudioBoard = board;

			mPacketizer = new AudioRtpPacketizer();
			mRTPTimestamp = kInitialTimestamp;

			mRingBuffer = new RingBuffer<short>(2048 * 1024);

			mBufferList = new Dictionary<uint, RingBuffer<short>>();

			mFlags = flags;

			mLastAudioPacket = DateTime.Now;

			mAudioThread = new Thread (new ThreadStart(this.AudioThread));
			// The caller blocks 1.5 seconds here before the thread starts.
			Thread.Sleep(1500);
			mAudioThread.Start();
		}

		public void RemoveAudioBuffers()
		{
			lock (mBufferList)
			{
				mBufferList.Clear();
			}
		}

		public void RemoveBufferForProcess(uint processID)
		{
			lock (mBufferList)
			{
				mBufferList.Remove(processID);
			}
		}

		public void AddBufferForProcess(uint processID)
		{
			lock (mBufferList)
			{
				var buffer = new RingBuffer<short>(2048 * 1024);
				mBufferList.Add(processID, buffer);
			}
		}

		public void ProcessAudioBuffer(short[] buffer, uint processID)
		{
			RingBuffer<short> ringBuffer;
			lock (mBufferList)
			{
				if (mBufferList.ContainsKey(processID) == false)
				{
					AddBufferForProcess(processID);
				}

				ringBuffer = mBufferList[processID];
			}

			try
			{ ringBuffer.Write(buffer); }
			catch (NotEnoughRoomInBufferException)
			{ Logger.Write("ERROR: Not enough room in ring buffer!"); }
		}

		public void ProcessAudioBuffer(short[] buffer)
		{
			try
			{ mRingBuffer.Write(buffer); }
			catch (NotEnoughRoomInBufferException)
			{ Logger.Write("ERROR: Not enough room in ring buffer! Eep!"); }
		}

		public void Stop()
		{
			mThreadStop = true;

			// 1 second should be enough. There are no buffers to send (we're simulating silence)
			// so we should definitely wake up sooner than that, UNLESS there's a network error
			// and it's taking that long to connect!
			bool isDone = mAudioThread.Join ((TimeSpan.FromSeconds(1)));
			if (isDone == false)
			{
				// AudioThread catches ThreadAbortException, so an abort ends it without an
				// unhandled exception.
				mAudioThread.Abort();
			}
		}

		static TimeSpan TimePerPacket
		{
			get
			{
				// At 44.1 frames per millisecond, 352 frames would give about 7.98 ms per packet.
				return TimeSpan.FromMilliseconds(AudioRtpPacketizer.FramesPerPacket / 44.1);
			}
		}

		// Write audio to all Speakers:
		int ReallyProcessAudio(short[] buffer)
		{
			// Hijack -- send all zero's:
			if (0 != (mFlags & (int)AudioBoard.UpdateType.MuteAirtunesVolume01) ||
			    0 != (mFlags & (int)AudioBoard.UpdateType.MuteAirtunesAudio))
			{
				// A zeroed array of the same length keeps the packet count and timestamp advancing
				// as they would for real audio.
				buffer = new short[buffer.Length];
			}

			ushort seqNum;
			var packetList =
				mPacketizer.PacketizeAudio(buffer, ref mRTPTimestamp, out seqNum);

			mSpeakerCabinet.ForEach (speaker =>
				{
					speaker.ProcessAudio(buffer, packetList, mRTPTimestamp, seqNum);
				});

			ControlConnection.SharedListener().AddPacketList(packetList, mRTPTimestamp);
			ControlConnection.SharedListener().SendSyncIfNecessary();

			return packetList.Count;
		}

		void AudioThread()
		{
			try
			{
				// Want the highest priority; At least for audio.
				Thread.CurrentThread.Priority = ThreadPriority.Highest;

				while (mThreadStop == false)
				{
					// Separate: For each process, get AudioRtpPacketizer.ShortsPerPacket:
					int longestRead = -1;

					var reads = new List<short[]>();

					lock (mBufferList)
					{
						foreach (var obj in mBufferList)
						{
							var buffer = obj.Value;
							// Reads up to one packet of samples; a null or empty result means that
							// process has nothing queued yet.
							var shortArray = buffer.ReadMin(AudioRtpPacketizer.ShortsPerPacket);
							if (shortArray != null && shortArray.Length > 0)
							{
								// summed is as long as the longest read, so it fits every array
								// and shorter reads fill only its start.
								longestRead = Math.Max(longestRead, shortArray.Length);
								reads.Add(shortArray);
							}
						}
					}

					short[] summed = null;

					if (longestRead > 0)
					{
						summed = new short[longestRead];
					}

					// Sum all elements of the array:
					if (summed != null)
					{
						foreach (var shortArray in reads)
						{
							for (int i = 0; i < shortArray.Length; i++)
							{
								// Sums are not clamped, so a total past the short range wraps
								// around rather than clipping.
								summed[i] += shortArray[i];
							}
						}
					}

					// Write the sums to each airport:
					if (summed == null || summed.Length == 0)
					{
						if (mThreadStop)
						{
							return;
						}

						// Sleeping for 80% of a packet's duration lets the loop poll again before
						// a packet's worth of audio can pile up.
						Thread.Sleep((int)(TimePerPacket.TotalMilliseconds * 0.8));

						// Write silence if necessary
						if (mLastAudioPacket.AddSeconds(kAirTunesSilenceTimeout) < DateTime.Now)
						{
							var silence = new short [10240];
							ReallyProcessAudio(silence);
							mLastAudioPacket = DateTime.Now;
						}
					}
					else
					{
						// Really process audio:
						ReallyProcessAudio(summed);

						mLastAudioPacket = DateTime.Now;
					}

					if (SyncCloseSignaler.SharedSignaler.ShouldClose)
					{
						mThreadStop = true;
					}
				}
			}
			catch (ThreadAbortException)
			{
				return;
			}
		}

		#region IDispose

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose(bool disposing)
		{
			Stop();
		}

		// Have a finalizer, just in case we're not disposed manually:
		~SpeakerAudioProcessor()
		{
			Dispose(false);
		}

		#endregion
	}
}
