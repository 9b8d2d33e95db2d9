namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// What a remote speaker accepts and how it expects to be spoken to. The defaults suit speakers
	/// that are not AFS; RemoteSpeaker sets AFS speakers' values from their TXT record.
	/// </summary>
	public class RemoteSpeakerPersonality
	{
		public enum AudioFormatPersonalityValue
		{
			Unknown,
			EncryptedALACAudioFormat,
			L16AudioFormat
		}

		public enum PersonalityValue
		{
			No,
			Yes
		}

		public enum MetadataPersonalityValue
		{
			None,
			DAAPMetadata,
			PListMetadata
		}

		public RemoteSpeakerPersonality()
		{
			AudioFormat = AudioFormatPersonalityValue.EncryptedALACAudioFormat;
			WantsLowercaseAuthorization = PersonalityValue.Yes;
			AcceptsMetadata = MetadataPersonalityValue.DAAPMetadata;
			AcceptsAlbumArt = MetadataPersonalityValue.DAAPMetadata;
			AcceptsProgress = PersonalityValue.Yes;
			HasBadLatencyHeader = PersonalityValue.No;
		}

		public AudioFormatPersonalityValue AudioFormat { get; set; }

		/// <summary>
		/// Whether the Digest answer is written in lowercase hex.
		/// </summary>
		public PersonalityValue WantsLowercaseAuthorization { get; set; }

		public MetadataPersonalityValue AcceptsMetadata { get; set; }

		public MetadataPersonalityValue AcceptsAlbumArt { get; set; }

		public PersonalityValue AcceptsProgress { get; set; }

		/// <summary>
		/// When Yes, the speaker's Audio-Latency reply is not to be trusted and is ignored.
		/// </summary>
		public PersonalityValue HasBadLatencyHeader { get; set; }
	}
}
