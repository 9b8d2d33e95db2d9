using System.Configuration;
using System.Globalization;

namespace SymeZa.AirTunes.Server.Properties
{
	/// <summary>
	/// The receiver program's settings: the appSettings of SymeZa.AirTunes.exe.config, or these
	/// defaults.
	/// </summary>
	internal sealed class Settings
	{
		private static Settings mDefault = new Settings();

		public static Settings Default
		{
			get { return mDefault; }
		}

		/// <summary>
		/// The TCP port senders connect to; 0 lets the system pick one.
		/// </summary>
		public int RtspPort { get; set; } = int.Parse(Setting("RtspPort", "5100"), CultureInfo.InvariantCulture);

		/// <summary>
		/// The name senders list this speaker under.
		/// </summary>
		public string SpeakerName { get; set; } = Setting("SpeakerName", "SymeZa Speakers");

		/// <summary>
		/// The speaker's identifier in its announcement, before the '@' of MAC@Name.
		/// </summary>
		public string SpeakerId { get; set; } = Setting("SpeakerId", "5A5900A1F0E5");

		/// <summary>
		/// Senders must answer with this password; empty means none is asked.
		/// </summary>
		public string Password { get; set; } = Setting("Password", "");

		/// <summary>
		/// The WAV file the audio device stand-in plays into.
		/// </summary>
		public string AudioOutputFile { get; set; } = Setting("AudioOutputFile", "airtunes-received.wav");

		private static string Setting(string name, string defaultValue)
		{
			return ConfigurationManager.AppSettings[name] ?? defaultValue;
		}
	}
}
