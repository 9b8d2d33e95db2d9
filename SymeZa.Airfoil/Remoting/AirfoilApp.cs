/*
 * Exposes the running application to COM clients, handing out speaker wrappers and forwarding
 * speaker add and remove notifications to a client-supplied event sink. Instances are built
 * internally around the main window and hold a reference count on the shared service, which the
 * finaliser releases. Speaker wrappers are cached by MAC address so a client keeps seeing the same
 * object for the same speaker until that speaker is removed. Cabinet events are subscribed only
 * while a client handler is set, through weakly bound delegates so the subscription does not keep
 * this object alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SymeZa.Airfoil.View;
using SymeZa.Airfoil.Modal.Effects;
using SymeZa.AirTunes.Client;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.Airfoil.Remoting
{
    [
    ComVisible(true), 
    ProgId("Airfoil3.Application"), 
    ClassInterface(ClassInterfaceType.None), 
    Guid("47E0A635-067E-4931-8D8C-C1E3B3BA700A")
    ]
    public class AirfoilApp : IAirfoil
    {
        private AFMainWindow mAFMainWindow = null;
        private ISpeakerCollection mSpeakerCollection = null;
        private IAirfoilEvents mEventHandler = null;
        private Dictionary<string, ISpeaker> mIdToISpeakerDictionary = new Dictionary<string, ISpeaker>();
        private EventHandler<SpeakerCabinetEventArgs> mWillRemoveSpeakerHandler;
        private EventHandler<SpeakerCabinetEventArgs> mDidAddSpeakerHandler;

        internal AirfoilApp(AFMainWindow afMainWindow)
        {
            mAFMainWindow = afMainWindow;
            // Each live instance counts as one external reference on the service; the finaliser
            // gives it back.
            AirfoilService.SharedService().AddExternalReference();
        }

        ~AirfoilApp()
        {
            // Only detaches from the cabinet if a client handler is still registered, since that
            // is the only case with a live subscription.
            if (mEventHandler != null)
            {
                UnregisterEvents();
                mEventHandler = null;
                System.GC.Collect();
            }

            AirfoilService.SharedService().DecreaseExternalReference();
        }

        public AirfoilApp()
        {
            // This default constructor will never be validly called (since we're both
            // loaded as a singleton, but we need to provide it for COM clients.
            throw new COMException("This class can not be used locally");
        }

        // *******
        // IAirfoil Methods
        // *******

        public ISpeakerCollection GetSpeakers()
        {
            // Created on first request and then reused, so every call returns the same collection
            // object.
            if (mSpeakerCollection == null)
            {
                mSpeakerCollection = new _SpeakerCollection(this, mAFMainWindow.SpeakerController);
            }

            return mSpeakerCollection;
        }

        public void SetEventHandler(IAirfoilEvents airfoilEvents)
        {
            // Subscribes only on a null-to-non-null change and unsubscribes only on
            // non-null-to-null. Swapping one handler for another keeps the existing subscription
            // and just replaces the target.
            if (mEventHandler == null && airfoilEvents != null)
            {
                RegisterEvents();
            }
            else if (mEventHandler != null && airfoilEvents == null)
            {
                UnregisterEvents();
            }

            mEventHandler = airfoilEvents;
        }

        public bool LinkedVolume()
        {
            return Properties.Settings.Default.Audio_LinkVolume;
        }

        public void SetLinkedVolume(bool link)
        {
            // Changes the in-memory setting only; no Save call is made here.
            Properties.Settings.Default.Audio_LinkVolume = link;
        }

        public IAudioSource AudioSourceFromApplicationPath(string path)
        {
            // Unimplemented
            return null;
        }

        public IAudioSourceCollection GetAudioSources()
        {
            // Unimplemented
            return null;
        }

        // *******
        // Other Internal Methods
        // *******

        private void RegisterEvents()
        {
            // The cabinet's handlers hold this object only weakly, so a COM client that lets go of
            // it without clearing its handler still lets the finaliser run and detach them. The
            // same delegates are kept for the -= in UnregisterEvents.
            WeakReference<AirfoilApp> weakThis = new WeakReference<AirfoilApp>(this);
            mWillRemoveSpeakerHandler = (sender, e) => { if (weakThis.TryGetTarget(out AirfoilApp app)) app.SpeakerCabinet_WillRemoveSpeaker(sender, e); };
            mDidAddSpeakerHandler = (sender, e) => { if (weakThis.TryGetTarget(out AirfoilApp app)) app.SpeakerCabinet_DidAddSpeaker(sender, e); };
            mAFMainWindow.SpeakerController.SpeakerCabinet.WillRemoveSpeaker
                += mWillRemoveSpeakerHandler;
            mAFMainWindow.SpeakerController.SpeakerCabinet.DidAddSpeaker +=
                mDidAddSpeakerHandler;
        }

        private void UnregisterEvents()
        {
            mAFMainWindow.SpeakerController.SpeakerCabinet.WillRemoveSpeaker
                -= mWillRemoveSpeakerHandler;
            mAFMainWindow.SpeakerController.SpeakerCabinet.DidAddSpeaker -=
                mDidAddSpeakerHandler;
        }

        // Private method used by child collections to get a cached ISpeaker instance from its backing speaker object.
        // Don't just use a new ISpeaker each time, since callers may use the instance as a key in a dictionary.
        internal ISpeaker GetISpeakerForSpeaker(Speaker speaker)
        {
            // The MAC address is the cache key, so two Speaker objects with the same address share
            // one wrapper.
            string key = speaker.MacAddress;

            if (!mIdToISpeakerDictionary.ContainsKey(key))
            {
                ISpeaker speakerToCache = new _Speaker(speaker);
                mIdToISpeakerDictionary[key] = speakerToCache;
            }

            return mIdToISpeakerDictionary[key];
        }

        private void SpeakerCabinet_WillRemoveSpeaker(object sender, SpeakerCabinetEventArgs e)
        {
            // The wrapper is told of its removal and dropped from the cache before the client is
            // notified, so a later speaker with the same address gets a fresh wrapper.
            if (mIdToISpeakerDictionary.ContainsKey(e.Speaker.MacAddress))
            {
                ISpeaker speaker = mIdToISpeakerDictionary[e.Speaker.MacAddress];
                (speaker as _Speaker).SpeakerDidRemove();
                mIdToISpeakerDictionary.Remove(e.Speaker.MacAddress);
            }

            if (mEventHandler != null)
            {
                // Exceptions from the client sink are discarded so that a failing client cannot
                // interrupt the cabinet's removal.
                try
                {
                    mEventHandler.OnSpeakerRemovedEvent(e.Speaker.MacAddress);
                }
                catch
                {
                }
            }
        }

        private void SpeakerCabinet_DidAddSpeaker(object sender, SpeakerCabinetEventArgs e)
        {
            if (mEventHandler != null)
            {
                try
                {
                    // Only the MAC address is passed here; no wrapper is created until a client
                    // asks for one through GetISpeakerForSpeaker.
                    mEventHandler.OnSpeakerAddedEvent(e.Speaker.MacAddress);
                }
                catch
                {
                }
            }
        }
    }
}
