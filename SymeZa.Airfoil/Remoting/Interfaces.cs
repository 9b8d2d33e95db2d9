using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
	/// <summary>
	/// The sender's automation API (ProgId Airfoil3.Application).
	/// </summary>
	[ComVisible(true), Guid("B5F9266C-EB41-4AD1-A563-A40F4985D1C6"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAirfoil
	{
		ISpeakerCollection GetSpeakers();
		void SetEventHandler(IAirfoilEvents airfoilEvents);
		bool LinkedVolume();
		void SetLinkedVolume(bool link);
		IAudioSource AudioSourceFromApplicationPath(string path);
		IAudioSourceCollection GetAudioSources();
	}

	/// <summary>
	/// Implemented by a client that wants to hear of speakers coming and going; each is named by
	/// its Id.
	/// </summary>
	[ComVisible(true), Guid("B461A71E-1688-4A59-B0FC-6D7DD02896CA"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAirfoilEvents
	{
		void OnSpeakerAddedEvent(string speakerId);
		void OnSpeakerRemovedEvent(string speakerId);
	}

	[ComVisible(true), Guid("B66D20ED-9AD7-4483-B704-ECA53E51FFDC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ISpeaker
	{
		bool IsValid();
		string Name();
		string Id();
		bool Connected();
		float Volume();
		void SetVolume(float volume);
		bool RequiresPassword();
		void Connect();
		void ConnectWithPassword(string password);
		void Disconnect();
	}

	[ComVisible(true), Guid("D3968C11-3476-4D61-AC63-1A4209F43F82"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ISpeakerCollection
	{
		int Count();
		ISpeaker Item(int index);
	}

	/// <summary>
	/// An application the sender could take audio from; not offered by this sender.
	/// </summary>
	[ComVisible(true), Guid("13C264E2-59C7-4D2C-80EB-6A61FF6D6F9A"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAudioSource
	{
	}

	[ComVisible(true), Guid("5B504C4B-F235-4E00-ADA8-B1C4432839F5"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAudioSourceCollection
	{
	}
}
