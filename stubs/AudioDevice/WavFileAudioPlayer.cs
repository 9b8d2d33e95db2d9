// Stand-in for the sound card: there is no audio device on this machine. It plays what it is
// given, at the time it is given for and with the volume applied, into a 16-bit stereo 44.1 kHz
// WAV file instead of a speaker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SymeZa.AirTunes.Stubs
{
	/// <summary>
	/// Makes players that write to the WAV file at path.
	/// </summary>
	public class WavFileAudioPlayerFactory : ISyncedAudioPlayerFactory
	{
		private string mPath;

		public WavFileAudioPlayerFactory(string path)
		{
			mPath = path;
		}

		public ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler)
		{
			return new WavFileAudioPlayer(mPath);
		}
	}

	/// <summary>
	/// Queues what it is given and appends each piece to the file when RtpTiming.Now reaches its
	/// time, while playing. The file is created at the first piece played.
	/// </summary>
	public class WavFileAudioPlayer : ISyncedAudioPlayer
	{
		private const int kHeaderSize = 44;

		private string mPath;
		private Queue<KeyValuePair<double, byte[]>> mQueue = new Queue<KeyValuePair<double, byte[]>>();
		private FileStream mFile;
		private Thread mThread;
		private bool mStop;
		private bool mPlaying;

		public WavFileAudioPlayer(string path)
		{
			mPath = path;
			PlaybackVolume = 1.0f;
		}

		public float PlaybackVolume { get; set; }

		public double TimeAdjustment { get; set; }

		public void Run()
		{
			lock (mQueue)
			{
				mStop = false;
			}
			mThread = new Thread(RunThread);
			mThread.IsBackground = true;
			mThread.Start();
		}

		public void StartPlay()
		{
			lock (mQueue)
			{
				mPlaying = true;
			}
		}

		public void StopPlay()
		{
			lock (mQueue)
			{
				mPlaying = false;
			}
		}

		public void Stop()
		{
			lock (mQueue)
			{
				mStop = true;
			}
			if (mThread != null)
			{
				mThread.Join();
				mThread = null;
			}
		}

		public void Reset()
		{
			lock (mQueue)
			{
				mQueue.Clear();
				mPlaying = false;
			}
		}

		public void Flush()
		{
			lock (mQueue)
			{
				mQueue.Clear();
			}
		}

		public void Play(byte[] pcm16LE, double seconds)
		{
			lock (mQueue)
			{
				mQueue.Enqueue(new KeyValuePair<double, byte[]>(seconds, pcm16LE));
			}
		}

		private void RunThread()
		{
			while (true)
			{
				byte[] due = null;
				lock (mQueue)
				{
					if (mStop)
					{
						break;
					}
					if (mPlaying && mQueue.Count > 0 &&
						RtpTiming.Now.TotalSeconds >= mQueue.Peek().Key - TimeAdjustment)
					{
						due = mQueue.Dequeue().Value;
					}
				}

				if (due != null)
				{
					Write(due);
				}
				else
				{
					Thread.Sleep(5);
				}
			}

			if (mFile != null)
			{
				mFile.Dispose();
				mFile = null;
			}
		}

		private void Write(byte[] pcm)
		{
			if (mFile == null)
			{
				mFile = new FileStream(mPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
				mFile.Write(new byte[kHeaderSize], 0, kHeaderSize);
			}

			float volume = PlaybackVolume;
			byte[] scaled = new byte[pcm.Length & ~1];
			for (int i = 0; i < scaled.Length; i += 2)
			{
				short sample = (short)((short)(pcm[i] | (pcm[i + 1] << 8)) * volume);
				scaled[i] = (byte)sample;
				scaled[i + 1] = (byte)(sample >> 8);
			}

			mFile.Seek(0, SeekOrigin.End);
			mFile.Write(scaled, 0, scaled.Length);
			WriteHeader((int)mFile.Length - kHeaderSize);
			mFile.Flush();
		}

		private void WriteHeader(int dataLength)
		{
			MemoryStream header = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(header);
			writer.Write(new char[] { 'R', 'I', 'F', 'F' });
			writer.Write(36 + dataLength);
			writer.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
			writer.Write(16);
			writer.Write((short)1);
			writer.Write((short)2);
			writer.Write(44100);
			writer.Write(44100 * 4);
			writer.Write((short)4);
			writer.Write((short)16);
			writer.Write(new char[] { 'd', 'a', 't', 'a' });
			writer.Write(dataLength);
			mFile.Seek(0, SeekOrigin.Begin);
			mFile.Write(header.ToArray(), 0, kHeaderSize);
		}
	}
}
