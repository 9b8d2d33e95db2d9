/*
 * Represents one network speaker found through Zeroconf and streams audio to it over RTSP and RTP.
 * The constructor caches the service's TXT record, and the speaker's format, authorization and
 * metadata behaviour are all derived from that cache. Public calls such as Connect, Disconnect,
 * volume, flush and metadata updates mostly queue work onto a per-speaker command thread, so RTSP
 * traffic runs in queue order. DoConnect tries the resolved addresses in sorted order until one
 * finishes the handshake. ProcessAudio is then fed packets while the state is Connected, and
 * DoDisconnect tears the session down.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;

using Mono.Zeroconf;

using SymeZa.AirTunes.Client;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Client.Utils;
using SymeZa.AirTunes.Client.Stats;
using SymeZa.AirTunes.Server.PList;
using SymeZa.AirTunes.Client.Rtsp;
using SymeZa.AirTunes.Client.IPNetworking;

namespace SymeZa.AirTunes.Client.Speakers
{
    public sealed class RemoteSpeaker : Speaker
    {
        #region Constants
        private const string kALACFormatString  = "ALAC";
        private const string kL16FormatString   = "L16";
        #endregion
        #region Public Methods

        public override string Name {
            get
            {
                return mName;
            }
        }

        public override System.Drawing.Image Icon
        {
            get
            {
                return SpeakerIconManager.Instance.IconForMachine(RemoteMachineIdentifier);
            }
        }

        /// <summary>
        /// Reads the comma-separated format list the speaker advertises under "raAudioFormats", and
        /// falls back to ALAC when the key is absent.
        /// </summary>
        public string RemoteSpeakerAudioFormats
        {
            get
            {
                TxtRecordItem item = TxtRecord("raAudioFormats");
                if (item != null)
                {
                    return item.ValueString;
                } else
                {
                    return kALACFormatString;
                }
            }
        }

        public override string MacAddress
        {
            get
            {
                return mMacAddress;
            }
        }

        public override SpeakerType SpeakerType
        {
            get {
                return SpeakerType.Remote;
            }
        }

        public override SpeakerState State
        {
            get {
                return mState;
            }
        }

        public override SpeakerAuthorizationType AuthorizationType
        {
            get {
                return mAuthorizationType;
            }
        }

        /// <summary>
        /// Reports Unknown until the first Connect creates an RTSP connection; after that it
        /// reflects whatever the connection last learned about the audio jack.
        /// </summary>
        public override SpeakerOutputType OutputType
        {
            get {
                if (mRTSPConnection != null)
                {
                    return mRTSPConnection.AudioJackStatus;
                } else
                {
                    return SpeakerOutputType.Unknown;
                }
            }
        }

        /// <summary>
        /// Runs three checks in order: UDP transport, a "raver" key for AFS hosts whose identifier
        /// names Win32 or Linux, and a known audio format. The first check that fails raises an
        /// error event and returns false, so a caller sees at most one error per attempt.
        /// </summary>
        bool VerifyNetServiceRecord()
        {
            // Make sure "tp" is UDP
            TxtRecordItem transportProtocolRecord = TxtRecord("tp");
            bool transportUDP = false;
            // The test is a substring match on the upper-cased value, so any "tp" value containing
            // "udp" in any case passes.
            if (transportProtocolRecord != null && transportProtocolRecord.ValueString.ToUpperInvariant().Contains("UDP"))
            {
                transportUDP = true;
            }
            if (!transportUDP)
            {
                SpeakerException error = new OldFirmwareSpeakerException(this);
                OnSpeakerDidReceiveError(error);
                return false;
            }

            if (this.IsAFS)
            {
                if (this.RemoteMachineIdentifier.Contains("Win32") || this.RemoteMachineIdentifier.Contains("Linux"))
                {
                    TxtRecordItem raverRecord = this.TxtRecord("raver");
                    bool hasRaver = false;
                    if (raverRecord != null)
                        hasRaver = true;

                    if (!hasRaver)
                    {
                        SpeakerException error = new OldAfsSpeakerException(this);
                        OnSpeakerDidReceiveError(error);
                        return false;
                    }
                }
            }

            // Unknown is set by SetPersonalityFromTXTRecord when PreferredAudioFormat finds no
            // common format.
            if (mPersonality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.Unknown)
            {
                SpeakerException error = new UnsupportedAudioFormatException(this);
                OnSpeakerDidReceiveError(error);
                return false;
            }

            return true;
        }

        // NB - Only works after an RTP playback session has started
        internal TimeSpan ControlConnectionExtraLatency {
            get {
                // Treats AudioLatency as a count of samples at 44100 per second; for example,
                // 88200 becomes 2 seconds.
                return TimeSpan.FromSeconds(mRTSPConnection.AudioLatency / 44100.0);
            }
        }

        internal string RawSpeakerName
        {
            get {
                return mService.Name;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Looks a key up in the TXT cache filled by the constructor and returns null for a missing
        /// key instead of throwing.
        /// </summary>
        TxtRecordItem TxtRecord(String key)
        {
            if (!mCachedTXT.ContainsKey(key)) { return null; }
            return mCachedTXT[key];
        }

        /// <summary>
        /// Walks the remote list in the speaker's own order and returns the first entry we accept.
        /// For "AAC,L16,ALAC" the result is "L16". Matching is exact and case-sensitive, so an
        /// entry with a leading space after the comma does not match.
        /// </summary>
        String PreferredAudioFormat()
        {
            string availableFormatString = this.RemoteSpeakerAudioFormats;
            Logger.Write("Got audio formats: {0}", availableFormatString);

            string[] availableFormats = availableFormatString.Split(',');
            List<string> ourAcceptedFormats = new List<string>(new[] { kALACFormatString, kL16FormatString });

            foreach (string remoteFormat in availableFormats)
            {
                if (ourAcceptedFormats.Contains(remoteFormat))
                {
                    Logger.Write("Using format: {0}", remoteFormat);
                    return remoteFormat;
                }
            }

            Logger.Write("Didn't find any matching formats for {0} ({1})", availableFormatString, availableFormats.Length);
            return null;
        }

        /// <summary>
        /// Starts from encrypted ALAC and overrides it only when negotiation picks L16 or finds
        /// nothing. AFS speakers also get plist metadata and artwork and have the
        /// lowercase-authorization, progress and bad-latency-header flags turned off.
        /// </summary>
        void SetPersonalityFromTXTRecord()
        {
            this.mPersonality.AudioFormat = 
                RemoteSpeakerPersonality.AudioFormatPersonalityValue.EncryptedALACAudioFormat;

            if (this.IsAFS)
            {
                this.mPersonality.WantsLowercaseAuthorization =
                    RemoteSpeakerPersonality.PersonalityValue.No;
                this.mPersonality.AcceptsAlbumArt =
                    RemoteSpeakerPersonality.MetadataPersonalityValue.PListMetadata;
                this.mPersonality.AcceptsMetadata =
                    RemoteSpeakerPersonality.MetadataPersonalityValue.PListMetadata;
                this.mPersonality.AcceptsProgress =
                    RemoteSpeakerPersonality.PersonalityValue.No;
                this.mPersonality.HasBadLatencyHeader =
                    RemoteSpeakerPersonality.PersonalityValue.No;
            }

            string bestFormat = this.PreferredAudioFormat();

            if (bestFormat == kL16FormatString)
            {
                this.mPersonality.AudioFormat =
                    RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat;
            }
            else if (bestFormat == null)
            {
                this.mPersonality.AudioFormat =
                    RemoteSpeakerPersonality.AudioFormatPersonalityValue.Unknown;
            }
        }

        bool IsAFS
        {
            get
            {
                // AFS is detected only from a "rast" key whose value equals "AFS", ignoring case.
                TxtRecordItem rast = TxtRecord("rast");
                if (rast == null)
                {
                    return false;
                }

                string rastValue = rast.ValueString;
                return rastValue.Equals("AFS", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Chooses an icon type from TXT keys. Dictionary keys are unique, so each counter is 0 or
        /// 1. With md=1 and ek=0 the test is 4 &gt; 0, giving Apple TV. With md=1 and ek=1 it is 4
        /// &gt; 5, giving AirPort Express. Any value containing "AppleTV2" wins before the counts
        /// are compared.
        /// </summary>
        String HardwareIconType
        {
            get
            {
                int ekCount = 0, mdCount = 0;
                bool AppleTV2Hit = false;
                foreach (TxtRecordItem item in mCachedTXT.Values)
                {
                    if (item.Key == "ek")
                        ++ekCount;
                    if (item.Key == "md")
                        ++mdCount;
                    if (item.ValueString.Contains("AppleTV2"))
                        AppleTV2Hit = true;
                }

                if (AppleTV2Hit)
                {
                    return SpeakerIconManager.AppleTV2MachineType;
                }

                if (mdCount*4 > ekCount*5)
                {
                    return SpeakerIconManager.AppleTVMachineType;
                }

                return SpeakerIconManager.AirportExpressMachineType;
            }
        }

        /// <summary>
        /// For AFS speakers the "ramach" value is preferred. Otherwise, or when it is missing, the
        /// hardware icon type stands in as the identifier, which VerifyNetServiceRecord also
        /// searches for Win32 or Linux.
        /// </summary>
        string RemoteMachineIdentifier {
            get {
                string machineIdentifier = null;

                if (IsAFS)
                {
                    TxtRecordItem ramachItem = TxtRecord("ramach");
                    if (ramachItem != null)
                    {
                        machineIdentifier = ramachItem.ValueString;
                    }
                }

                if (machineIdentifier == null)
                {
                    machineIdentifier = HardwareIconType;
                }

                return machineIdentifier;
            }
        }

        /// <summary>
        /// Returns null while no address has been chosen, which is the case before the first
        /// MoveToNextAddress.
        /// </summary>
        IPEndPoint AddressWithPortNumber(ushort port)
        {
            if (mAddress == null)
            {
                return null;
            }
            return new IPEndPoint(mAddress, port);
        }

        /// <summary>
        /// Advances cyclically through the sorted addresses and reports whether the index is still
        /// above zero. With three addresses, Connect moves from -1 to 0, and later failures go to 1
        /// and 2. The next failure wraps to 0 and returns false, which tells DoConnect every
        /// address has been tried.
        /// </summary>
        bool MoveToNextAddress()
        {
            mAddressIndex = (mAddressIndex + 1) % (mAddresses.Length);
            SetAddress(mAddresses[mAddressIndex]);

            // The live RTSP connection is pointed at the new address on the service's port, so a
            // retry in DoConnect dials the next host.
            if (mRTSPConnection != null)
            {
                mRTSPConnection.RemoteAddress = AddressWithPortNumber((ushort)(mService.Port));
            }

            return (mAddressIndex > 0);
        }

        /// <summary>
        /// Keeps statistics registration keyed on the current address: the old address is
        /// deregistered before the new one is registered.
        /// </summary>
        void SetAddress(IPAddress address)
        {
            if (mAddress != address)
            {
                if (mAddress != null)
                {
                    StatisticsManager.SharedManager().DeregisterObject(mAddress, this);
                }

                mAddress = address;

                if (mAddress != null)
                {
                    StatisticsManager.SharedManager().RegisterObject(mAddress, this);
                }
            }

            Logger.Write("Set address to {0}", address);
        }

        void SetAuthorizationType()
        {
            TxtRecordItem passwordRecord = TxtRecord("pw");
            // Only the exact, case-sensitive string "true" turns on password authorization.
            if (passwordRecord != null && passwordRecord.ValueString == "true")
            {
                mAuthorizationType = SpeakerAuthorizationType.Password;
            } else
            {
                mAuthorizationType = SpeakerAuthorizationType.None;
            }
        }

        /// <summary>
        /// Every state change goes through here so that listeners are notified of it.
        /// </summary>
        private void SetState(SpeakerState state)
        {
            mState = state;
            OnSpeakerStateDidChange();
        }

        /// <summary>
        /// Asks the user for a password only when the speaker requires one and none is stored yet.
        /// A null reply cancels the connection attempt.
        /// </summary>
        public override void Connect()
        {
            string password = mPassword;
            if (mAuthorizationType == SpeakerAuthorizationType.Password && password == null)
            {
                password = OnSpeakerRequestsPassword(password);
                if (password == null)
                {
                    return;
                }
            }

            Connect(password);
        }

        public override void Connect(String password)
        {
            bool willConnect = this.VerifyNetServiceRecord();
            if (!willConnect)
            {
                return;
            }

            // Connecting is refused until a pending disconnect has finished and the state is back
            // to Disconnected, so two sessions never overlap on one speaker.
            if (mState == SpeakerState.WaitingForDisconnect)
            {
                return;
            }

            if (mState != SpeakerState.Disconnected)
            {
                return;
            }

            if (mRTSPConnection != null)
            {
                Logger.Write("Deregistering existing RTSP connection: {0}", mRTSPConnection);
                StatisticsManager.SharedManager().DeregisterObject(mRTSPConnection, this);
            }

            // A fresh RTSP connection is created for each attempt. MoveToNextAddress must follow
            // it, because it only updates the RemoteAddress of an existing connection; resetting
            // the index to -1 makes it select the first address.
            mPassword = password;
            mRTSPConnection = new Connection(mPersonality);
            mAddressIndex = -1;
            MoveToNextAddress();
            StatisticsManager.SharedManager().RegisterObject(mRTSPConnection, this);
            Logger.Write("Registered new RTSPConnection: {0}", mRTSPConnection);

            // The state becomes WaitingForConnect before the handshake is queued, so a Disconnect
            // issued meanwhile is accepted and can cancel it.
            SetState(SpeakerState.WaitingForConnect);

            StatisticsManager.SharedManager().ResetSpeaker(this);
            mCommandThread.EnqueueDelegate(DoConnect, null);
        }

        /// <summary>
        /// Drops any queued commands so stale volume or metadata requests do not run, then queues
        /// the teardown. WaitingForDisconnect blocks Connect until DoDisconnect sets Disconnected.
        /// </summary>
        public override void Disconnect()
        {

            switch (mState)
            {
                case SpeakerState.Connected:
                case SpeakerState.WaitingForConnect:
                    break;
                default:
                    return;
            }

            mCommandThread.RemoveAllPending();
            mCommandThread.EnqueueDelegate(this.DoDisconnect, null);
            SetState(SpeakerState.WaitingForDisconnect);
            mRTSPConnection.RTPTimestamp = 0;
        }

        /// <summary>
        /// Performs the teardown synchronously on the caller's thread instead of queuing it.
        /// DoConnect and Dispose rely on this to finish before they continue.
        /// </summary>
        public override void DisconnectNow()
        {
            switch (mState)
            {
                case SpeakerState.Connected:
                case SpeakerState.WaitingForConnect:
                    break;
                default:
                    return;
            }

            mCommandThread.RemoveAllPending();
            DoDisconnect();
        }

        public override void ResetAudioPlayer(ISyncedAudioPlayerFactory playerFactory)
        {
            Logger.Write("Can't reset remote speaker!");
        }

        /// <summary>
        /// Runs on the command thread. While not connected the value is only stored, and the
        /// connect handshake sends it itself. When muted, volume 0 is sent and mVolume is kept.
        /// </summary>
        void SetVolume()
        {
            if (mState == SpeakerState.Connected)
            {
                mRTSPConnection.RTSPVolume(mMuted ? 0.0f : mVolume);
            }
        }

        public override float Volume {
            get {
                return mVolume;
            } set {
                // The value is stored at once so the getter reflects it, while sending it to the
                // device is left to the command thread.
                mVolume = value;
                mCommandThread.EnqueueDelegate(SetVolume, null);
            }
        }

        public override bool Muted {
            get {
                return mMuted;
            }
            set {
                mMuted = value;
                mCommandThread.EnqueueDelegate(SetVolume, null);
            }
        }

        void DoFlush()
        {
            mRTSPConnection.RTSPFlush();
        }

        /// <summary>
        /// Queued instead of run directly, so the flush is ordered after any RTSP commands already
        /// waiting.
        /// </summary>
        public override void Flush()
        {
            mCommandThread.EnqueueDelegate(DoFlush, null);
        }

        void ReportError(Exception error)
        {
            if (error == null) { return; }
            OnSpeakerDidReceiveError(error);
        }

        /// <summary>
        /// Called per batch of encoded packets. Batches are silently dropped unless the speaker is
        /// Connected and has an audio connection.
        /// </summary>
        internal override void ProcessAudio(short [] data, IList<RtpPacket> packetList, ulong timestamp, ushort seqNum)
        {
            if (mState != SpeakerState.Connected)
            {
                return;
            }

            if (mRTPAudioConnection == null)
            {
                return;
            }

            // On the first batch of a session, the speaker's control endpoint is registered with
            // the shared control listener so that resend requests from the device reach
            // ControlConnectionResendPacket.
            if (!mHasTransmitted)
            {
                IPEndPoint endpoint = AddressWithPortNumber(mRTSPConnection.ControlPort);
                ControlConnection control = ControlConnection.SharedListener();
                control.AddAddress(endpoint, this);
                StatisticsManager.SharedManager().RegisterObject(endpoint, this);

                mHasTransmitted = true;
                mFirstPacket = DateTime.Now;
            }

            mRTSPConnection.RTPLastSeqNum = seqNum;
            // The 64-bit timestamp is truncated to its low 32 bits; for example, 2^32 + 5 is
            // stored as 5.
            mRTSPConnection.RTPTimestamp = (uint)timestamp;

            try
            {
                mRTPAudioConnection.SendPacketList(packetList);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Logger.Write("Error on {0} - {1}", this.ToString(), e);
                Logger.Write("Error code: {0}", e.ErrorCode);
                string message = String.Format("The connection to the remote speaker \"{0}\" was interrupted. " +
                                               "If this problem persists, please contact support.", this);
                SpeakerException error = new SpeakerException(message, e);
                // The disconnect is only queued here, and the error is raised afterwards. The
                // packet count below still grows for the batch that failed.
                this.Disconnect();
                this.ReportError(error);
            }

            mPacketsSent += (ulong)packetList.Count;

            Logger.Write(4, "Sent {0} packets. {1} packets in {2} seconds", packetList.Count, mPacketsSent, (DateTime.Now-mFirstPacket).TotalSeconds);
        }

        /// <summary>
        /// Resends one packet the device asked for, with the same state and connection guards as
        /// ProcessAudio.
        /// </summary>
        internal void ControlConnectionResendPacket(RtpPacket packet)
        {
            if (mState != SpeakerState.Connected)
            {
                return;
            }

            if (mRTPAudioConnection == null)
            {
                return;
            }

            mRTPAudioConnection.SendPacket(packet);
        }

        /// <summary>
        /// Runs on the command thread. It performs the RTSP handshake (connect, OPTIONS, ANNOUNCE,
        /// SETUP, RECORD, volume) and loops until it either succeeds or decides to stop.
        /// Authorization failures retry the same address with a new password. Speaker and RTSP
        /// errors move to the next address until the list wraps. Any other exception ends the
        /// attempt.
        /// </summary>
        void DoConnect()
        {
            bool success = false;
            do {
                try {
                    Logger.Write("Attempting to connect to {0}:{1}", mAddress, mService.Port);
                    mRTSPConnection.Connect(mPassword);
                    mRTSPConnection.RTSPOptions();
                    mRTSPConnection.RTSPAnnounce();
                    mRTSPConnection.RTSPSetup();
                    RtpConnectionTimeSignature sig;
                    // The starting RTP sequence number is random in the range 0 to 8191.
                    sig.Sequence = (ushort)(new Random().Next()%8192);
                    sig.NormalPlayTime = 0.0f;
                    sig.Timestamp = 0;

                    // A connection closed during RECORD, or a 500 reply to RECORD, is rethrown as
                    // a firewall error so the outer handlers report it instead of the raw RTSP
                    // failure.
                    try
                    {
                        mRTSPConnection.RTSPRecord(sig);
                    }
                    catch (ConnectionClosedException ex1)
                    {
                        throw new FirewallErrorSpeakerException(this, ex1);
                    }
                    catch (RtspException ex2)
                    {
                        if (ex2.StatusCode == 500 && ex2.RequestMethod == "RECORD")
                        {
                            throw new FirewallErrorSpeakerException(this, ex2);
                        }
                        throw;
                    }
                    mRTSPConnection.RTSPVolume(mMuted ? 0.0f : mVolume);

                    // The audio connection targets the server port learned during SETUP, so it can
                    // only be opened after RTSPSetup.
                    OpenRTPAudioConnection();
                    mHasTransmitted = false;
                    // mHasTransmitted is reset before Connected is published, and the barrier
                    // orders the two writes, so the audio thread cannot see Connected with a stale
                    // flag from the previous session.
                    Thread.MemoryBarrier();
                    SetState(SpeakerState.Connected);

                    success = true;
                } catch (RtspAuthorizationException) {
                    // A null reply cancels the attempt and tears down synchronously. Otherwise the
                    // connection is closed and the loop retries the same address with the new
                    // password.
                    mPassword = OnSpeakerRequestsPassword(mPassword);
                    if (mPassword == null) {
                        success = true;
                        DisconnectNow();
                    } else {
                        mRTSPConnection.Close();
                        success = false;
                    }
                }
                catch (ConnectionAbortedException)
                {
                    Logger.Write("Got a ConnectionAbortedException during connect, aborting");
                    success = true;
                }
                catch (SpeakerException exception)
                {
                    Logger.Write("Got an exception in DoConnect(). Trying next address.");
                    Logger.Write("{0}", exception);
                    // When the list has wrapped, the speaker is torn down and marked Disconnected,
                    // and the last error is reported once.
                    if (!MoveToNextAddress())
                    {
                        Logger.Write("Couldn't move to next address! {0}", exception);
                        DisconnectNow();
                        SetState(SpeakerState.Disconnected);
                        ReportError(exception);
                        success = true;
                    }
                }
                catch (RtspException exception)
                {
                    Logger.Write("Got an RTSP exception in DoConnect(). Trying next address.");
                    Logger.Write("{0}", exception);
                    if (!MoveToNextAddress())
                    {
                        Logger.Write("Couldn't move to next address! {0}", exception);
                        DisconnectNow();
                        SetState(SpeakerState.Disconnected);
                        ReportError(exception);
                        success = true;
                    }
                }
                catch (Exception exception) {
                    Logger.Write("Got unexpected exception: {0}", exception);
                    DisconnectNow();
                    SetState(SpeakerState.Disconnected);
                    ReportError(exception);
                    success = true;
                }
            } while (!success);
            // Metadata is queued only after a successful handshake; failed or cancelled attempts
            // leave the state different from Connected.
            if (mState == SpeakerState.Connected) {
                mCommandThread.EnqueueDelegate(SendInitialMetadata, null);
            }
        }

        /// <summary>
        /// Sends title, artist and album in whichever format the personality accepts, then PNG
        /// artwork if artwork is accepted and an image exists. RTSP errors are logged and
        /// swallowed, so a metadata failure never disconnects the speaker.
        /// </summary>
        void SendMetadata()
        {
            if (mState != SpeakerState.Connected) { return; }
            Logger.Write("Trying to send metadata...");

            try {
                // Send track info
                if (mPersonality.AcceptsMetadata == RemoteSpeakerPersonality.MetadataPersonalityValue.DAAPMetadata)
                {
                    Logger.Write("Sending DAAP Metadata.. {0}, {1}, {2}", mMetadataProvider.Title, mMetadataProvider.Artist, mMetadataProvider.Album);
                    Dictionary<string, string> metaData = new Dictionary<string, string>();
                    metaData.Add("dmap.itemname", mMetadataProvider.Title);
                    metaData.Add("daap.songartist", mMetadataProvider.Artist);
                    metaData.Add("daap.songalbum", mMetadataProvider.Album);
                    mRTSPConnection.RTSPSetDAAPMetadata(MetadataSerializer.DataForMetadata(metaData));
                }
                else if (mPersonality.AcceptsMetadata == RemoteSpeakerPersonality.MetadataPersonalityValue.PListMetadata)
                {
                    Logger.Write("Sending PList Metadata.. {0}, {1}, {2}", mMetadataProvider.Title, mMetadataProvider.Artist, mMetadataProvider.Album);
                    PLDictionary dict = new PLDictionary();
                    dict.Add("title", new PLString(mMetadataProvider.Title));
                    dict.Add("artist", new PLString(mMetadataProvider.Artist));
                    dict.Add("album", new PLString(mMetadataProvider.Album));
                    dict.Add("albumArtURL", new PLString(""));

                    PLWriter writer = new PLWriter();
                    byte [] data = writer.Write(dict);
                    Logger.Write("Sending metadata: {0}", Encoding.UTF8.GetString(data));
                    mRTSPConnection.RTSPSetPListMetadata(data);
                }

                if (mPersonality.AcceptsAlbumArt == RemoteSpeakerPersonality.MetadataPersonalityValue.DAAPMetadata ||
                    mPersonality.AcceptsAlbumArt == RemoteSpeakerPersonality.MetadataPersonalityValue.PListMetadata)
                {
                    // Send artwork
                    if (mMetadataProvider.Image != null)
                    {
                        Logger.Write("Sending Image Metadata");
                        MemoryStream stream = new MemoryStream();
                        mMetadataProvider.Image.Save(stream, ImageFormat.Png);
                        byte [] imgData = stream.ToArray();
                        stream.Close();
                        mRTSPConnection.RTSPSetImageData(imgData, "image/png");
                    }
                }
            } catch (RtspException e) {
                Logger.Write("Couldn't send metadata to {0}", this.ToString());
                Logger.Write("Exception: {0}", e);
            }
        }

        /// <summary>
        /// Sends metadata, marks progress as indeterminate, then queues one more metadata send
        /// behind that request.
        /// </summary>
        void SendInitialMetadata()
        {
            SendMetadata();
            mRTSPConnection.RTSPSetIndeterminateProgress();
            mCommandThread.EnqueueDelegate(SendMetadata, null);
        }

        /// <summary>
        /// Metadata changes may come from any thread, so they are only queued here and serialized
        /// with the other RTSP commands.
        /// </summary>
        void mMetadataProvider_MetadataDidUpdate(Object sender, EventArgs e)
        {
            mCommandThread.EnqueueDelegate(SendMetadata, null);
        }

        /// <summary>
        /// Replaces any previous audio connection's statistics entry with the new one for this
        /// session.
        /// </summary>
        void OpenRTPAudioConnection()
        {
            IPEndPoint rtpEndpoint = AddressWithPortNumber(mRTSPConnection.RTPInitialState.ServerPort);
            if (mRTPAudioConnection != null)
            {
                StatisticsManager.SharedManager().DeregisterObject(mRTPAudioConnection, this);
            }
            mRTPAudioConnection = new AudioConnection(rtpEndpoint, mPersonality);
            StatisticsManager.SharedManager().RegisterObject(mRTPAudioConnection, this);
        }

        /// <summary>
        /// Removes the control endpoint from the shared listener and closes RTSP. Close errors of
        /// the two listed kinds are only logged. The finally block disposes the audio connection
        /// and sets Disconnected even if Close throws something else.
        /// </summary>
        void DoDisconnect()
        {
            Logger.Write("{0} - DoDisconnect()", this);
            IPEndPoint endpoint = AddressWithPortNumber(mRTSPConnection.ControlPort);
            if (endpoint != null)
            {
                ControlConnection.SharedListener().RemoveAddress(endpoint);
            } else {
                Logger.Write("Couldn't find remote control address to remove");
            }
            StatisticsManager.SharedManager().DeregisterObject(endpoint, this);

            try {
                mRTSPConnection.Close();
            } catch (SyncClosedException) {
                Logger.Write("SyncClosedException on RTSP close");
            } catch (IOException) {
                Logger.Write("IOException on RTSP close");
            } finally {
                if (mRTPAudioConnection != null) {
                    mRTPAudioConnection.Dispose();
                    mRTPAudioConnection = null;
                }
                SetState(SpeakerState.Disconnected);
            }
        }

        /// <summary>
        /// Unsubscribes first so no new metadata work is queued. It then disconnects synchronously
        /// and stops the command thread, allowing up to one second for it to terminate.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mMetadataProvider.MetadataDidUpdate -= mMetadataProvider_MetadataDidUpdate;
                DisconnectNow();
                mCommandThread.ThreadTerminateTimeout = TimeSpan.FromSeconds(1.0);
                mCommandThread.Terminate(true);
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Instance Variables
        /// <summary>
        /// Index into mAddresses of the address in use; -1 means none has been chosen yet.
        /// </summary>
        int mAddressIndex = -1;
        string mName;
        string mMacAddress;
        IResolvableService mService;
        IPAddress[] mAddresses;
        IPAddress mAddress;
        float mVolume = 1.0f;
        bool mMuted = false;
        private SpeakerState mState;
        SpeakerAuthorizationType mAuthorizationType;
        string mPassword;
        /// <summary>
        /// Holds the speaker's capabilities, filled from the TXT record in the constructor and
        /// passed to both the RTSP and the audio connections.
        /// </summary>
        RemoteSpeakerPersonality mPersonality = new RemoteSpeakerPersonality();
        Connection mRTSPConnection;
        AudioConnection mRTPAudioConnection;
        ISpeakerMetadataProvider mMetadataProvider;
        /// <summary>
        /// Copy of the TXT record keyed by item key; a later item with the same key replaces an
        /// earlier one.
        /// </summary>
        Dictionary<string, TxtRecordItem> mCachedTXT = new Dictionary<string, TxtRecordItem>();
        /// <summary>
        /// Serializes all RTSP work for this speaker; public methods enqueue delegates onto it.
        /// </summary>
        CommandThread mCommandThread;
        /// <summary>
        /// False until the first audio batch of a session has registered the control endpoint.
        /// </summary>
        bool mHasTransmitted;
        ulong mPacketsSent = 0;
        DateTime mFirstPacket;
        #endregion
        #region Constructor
        internal RemoteSpeaker(IResolvableService service, ISpeakerMetadataProvider metadataProvider)
        {
            Logger.Write("Creating new remote speaker {0}", service.Name);

            mCommandThread = new CommandThread(this);
            mService = service;
            // Addresses are sorted once here, and DoConnect tries them in this order.
            mAddresses = IPNetworking.NetworkAddress.SortedAddressFromHostEntry(service.HostEntry);
            Logger.Write(service.TxtRecord.ToString());
            foreach(TxtRecordItem item in service.TxtRecord)
            {
                // The cache must be filled before SetAuthorizationType and
                // SetPersonalityFromTXTRecord run below, since both read it.
                mCachedTXT[item.Key] = item;
            }
            mMetadataProvider = metadataProvider;
            mMetadataProvider.MetadataDidUpdate += mMetadataProvider_MetadataDidUpdate;
            {
                // The service name is split at its first '@'. "ABC@Kitchen" gives MAC "ABC" and
                // name "Kitchen". A name without '@' becomes the MAC, and the display name is
                // "(Untitled)".
                String[] ids = service.Name.Split(new[] { '@' }, 2);

                if (ids.Length > 0)
                {
                    mMacAddress = ids[0];
                } else
                {
                    // Strange speaker name, just pick a random MAC address
                    Random rand = new Random();
                    mMacAddress = String.Format(CultureInfo.InvariantCulture, "{0:X8}{0:X4}", rand.Next(), rand.Next()%65535);
                }

                if (ids.Length > 1)
                {
                    mName = ids[1];
                } else {
                    mName = "(Untitled)";
                }

                SetAuthorizationType();
                SetPersonalityFromTXTRecord();
                foreach(var address in mAddresses)
                {
                    Logger.Write("Speaker {0} has addr {1}", mName, address);
                }
            }
        }
        #endregion
    }
}
