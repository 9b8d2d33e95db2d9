/*
 * Exposes the cabinet's speakers to COM clients by index. It takes a fresh copy of the cabinet's
 * list on every call rather than keeping one.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SymeZa.Airfoil.Modal;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.Airfoil.Remoting
{
	/// <summary>
	/// The cabinet's speakers as they are at each call.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class _SpeakerCollection : ISpeakerCollection
	{
		private AirfoilApp mApp;
		private SpeakerController mSpeakerController;

		internal _SpeakerCollection(AirfoilApp app, SpeakerController speakerController)
		{
			mApp = app;
			mSpeakerController = speakerController;
		}

		private List<Speaker> Speakers
		{
			get
			{
				List<Speaker> speakers = new List<Speaker>();
				mSpeakerController.SpeakerCabinet.ForEach(speakers.Add);
				return speakers;
			}
		}

		public int Count()
		{
			// Count and Item take separate snapshots. Speakers added or removed between calls can
			// therefore shift indexes, or make an index that was valid return null.
			return Speakers.Count;
		}

		/// <summary>
		/// Null past the end of the list.
		/// </summary>
		public ISpeaker Item(int index)
		{
			List<Speaker> speakers = Speakers;
			if (index < 0 || index >= speakers.Count)
			{
				return null;
			}
			return mApp.GetISpeakerForSpeaker(speakers[index]);
		}
	}
}
