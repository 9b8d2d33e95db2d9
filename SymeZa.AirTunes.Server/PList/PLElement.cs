using System;

namespace SymeZa.AirTunes.Server.PList
{
	/// <summary>
	/// One value of a property list: its XML element name, its text, and how to read that text.
	/// </summary>
	public interface PLElement
	{
		string ElementName { get; }
		string ElementString { get; }
		void Parse(string value);
	}

	[Serializable]
	public class PListException : Exception
	{
		public PListException(string message) : base(message) {}

		public PListException(string message, Exception innerException) : base(message, innerException) {}
	}
}
