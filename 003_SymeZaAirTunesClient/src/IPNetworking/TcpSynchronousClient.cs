namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// Raised with a short title and a longer message for the user.
	/// </summary>
	class ConnectionClosedException : SpeakerException
	{
		public ConnectionClosedException()
			: base("Connection Closed", "The remote speaker closed the connection") {}
	}

	class ConnectionAbortedException : SpeakerException
	{
        public ConnectionAbortedException()
			: base("Connection Aborted", "The connection to the remote speaker was aborted") {}
	}
}
