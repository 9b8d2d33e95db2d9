/*
 * Event payload carrying one Speaker, fixed at construction and exposed read-only through the
 * Speaker property.
 */
using System;

namespace SymeZa.AirTunes.Client.Speakers
{
    public sealed class SpeakerCabinetEventArgs : EventArgs
    {
        private Speaker mSpeaker;

        public SpeakerCabinetEventArgs(Speaker speaker)
        {
            mSpeaker = speaker;
        }

        public Speaker Speaker
        {
            get { return mSpeaker; }
        }
    }
}
