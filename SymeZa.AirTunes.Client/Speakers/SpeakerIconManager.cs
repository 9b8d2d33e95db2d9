/*
 * Caches one icon per machine-type string in a single shared instance, creating a blank 32 by 32
 * bitmap the first time a type is asked for. Later calls with the same type return that same Image
 * object.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// Hands out one icon per kind of machine. The icons are blank placeholders.
	/// </summary>
	public sealed class SpeakerIconManager
	{
		public const string AirportExpressMachineType = "AirPortExpress";
		public const string AppleTVMachineType = "AppleTV";
		public const string AppleTV2MachineType = "AppleTV2";
		public const string LocalMachineType = "Local";

		private static SpeakerIconManager mInstance = new SpeakerIconManager();
		private Dictionary<string, Image> mIcons = new Dictionary<string, Image>();

		private SpeakerIconManager() {}

		public static SpeakerIconManager Instance
		{
			get { return mInstance; }
		}

		public Image IconForMachine(string machine)
		{
			// The lock keeps two threads that ask for a new type at the same time from each making
			// a bitmap of their own.
			lock (mIcons)
			{
				Image icon;
				if (!mIcons.TryGetValue(machine, out icon))
				{
					icon = new Bitmap(32, 32);
					mIcons[machine] = icon;
				}
				return icon;
			}
		}

		public Image LocalSpeakerIcon
		{
			get { return IconForMachine(LocalMachineType); }
		}
	}
}
