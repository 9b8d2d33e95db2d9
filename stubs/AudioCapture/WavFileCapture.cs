// Stand-in for capturing the computer's audio output: there is no capture device on this
// machine. It reads a 16-bit stereo 44.1 kHz WAV file (the "CaptureFile" app setting) and
// delivers it in real time, a tenth of a second at a time, over and over. It also gives the track
// that the captured application would be playing, from the "NowPlaying..." app settings.
using System;
using System.Configuration;
using System.Drawing;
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

		/// <summary>
		/// The "NowPlayingTitle" setting, or the capture file's name when it is empty.
		/// </summary>
		public static string Title
		{
			get
			{
				string title = ConfigurationManager.AppSettings["NowPlayingTitle"];
				return String.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(CaptureFile) : title;
			}
		}

		public static string Artist
		{
			get { return ConfigurationManager.AppSettings["NowPlayingArtist"] ?? ""; }
		}

		public static string Album
		{
			get { return ConfigurationManager.AppSettings["NowPlayingAlbum"] ?? ""; }
		}

		/// <summary>
		/// The PNG or JPEG named by the "NowPlayingArtFile" setting; null when none is named or the
		/// file is missing.
		/// </summary>
		public static Image Art
		{
			get
			{
				string path = ConfigurationManager.AppSettings["NowPlayingArtFile"];
				if (String.IsNullOrEmpty(path))
				{
					return null;
				}
				if (!File.Exists(path))
				{
					Logger.Write("No album art file {0}: no art is sent", path);
					return null;
				}
				return Image.FromFile(path);
			}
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
