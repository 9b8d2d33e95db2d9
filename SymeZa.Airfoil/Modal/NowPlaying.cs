using System;
using System.Drawing;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.Airfoil.Modal
{
	/// <summary>
	/// The track the sender is playing, as the speakers are told of it.
	/// </summary>
	class NowPlaying : ISpeakerMetadataProvider
	{
		public event EventHandler MetadataDidUpdate;

		public string Title { get; private set; }
		public string Artist { get; private set; }
		public string Album { get; private set; }
		public Image Image { get; private set; }

		public void Update(string title, string artist, string album, Image image)
		{
			Title = title;
			Artist = artist;
			Album = album;
			Image = image;
			if (MetadataDidUpdate != null)
			{
				MetadataDidUpdate(this, EventArgs.Empty);
			}
		}
	}
}
