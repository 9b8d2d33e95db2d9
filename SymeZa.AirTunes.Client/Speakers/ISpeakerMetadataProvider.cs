using System;
using System.Drawing;

namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// The track now playing, which remote speakers are told about.
	/// </summary>
	public interface ISpeakerMetadataProvider
	{
		string Title { get; }
		string Artist { get; }
		string Album { get; }
		Image Image { get; }

		event EventHandler MetadataDidUpdate;
	}
}
