// Stand-in for capturing the computer's audio output: there is no capture device on this
// machine. It reads a 16-bit stereo 44.1 kHz WAV file (the "CaptureFile" app setting) and
// delivers it in real time, a tenth of a second at a time, over and over.
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Threading;

namespace SymeZa.Airfoil.Stubs
{
	class WavFileCapture
	{
		private const int kBytesPerSecond = 44100 * 4;
		private const int kChunkBytes = kBytesPerSecond / 10;

		private Action<byte[]> mDeliver;
		private Thread mThread;
		private volatile bool mStop;

		public WavFileCapture(Action<byte[]> deliver)
		{
			mDeliver = deliver;
		}

		public static string CaptureFile
		{
			get { return ConfigurationManager.AppSettings["CaptureFile"] ?? "capture.wav"; }
		}

		public void Start()
		{
			if (!File.Exists(CaptureFile))
			{
				Logger.Write("No capture file {0}: no audio is captured", CaptureFile);
				return;
			}
			mThread = new Thread(CaptureThread);
			mThread.IsBackground = true;
			mThread.Start();
		}

		public void Stop()
		{
			mStop = true;
			if (mThread != null)
			{
				mThread.Join();
			}
		}

		private void CaptureThread()
		{
			byte[] samples = ReadSamples(CaptureFile);
			DateTime next = DateTime.UtcNow;
			for (int offset = 0; !mStop && samples.Length > 0; offset = (offset + kChunkBytes) % samples.Length)
			{
				byte[] chunk = new byte[Math.Min(kChunkBytes, samples.Length - offset)];
				Array.Copy(samples, offset, chunk, 0, chunk.Length);
				mDeliver(chunk);

				next = next.AddSeconds(chunk.Length / (double)kBytesPerSecond);
				TimeSpan wait = next - DateTime.UtcNow;
				if (wait > TimeSpan.Zero)
				{
					Thread.Sleep(wait);
				}
			}
		}

		/// <summary>
		/// The bytes of the file's data chunk, whole stereo frames only.
		/// </summary>
		private static byte[] ReadSamples(string path)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				reader.ReadBytes(12);
				while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
				{
					string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
					int length = reader.ReadInt32();
					if (chunk == "data")
					{
						byte[] data = reader.ReadBytes(length);
						Array.Resize(ref data, data.Length - data.Length % 4);
						return data;
					}
					reader.ReadBytes(length + (length & 1));
				}
			}
			return new byte[0];
		}
	}
}
