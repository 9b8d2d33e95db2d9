using System;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Client.Speakers
{
  /// <summary>
  /// Keeps one list of speakers, with the local speaker first and remote speakers found by Zeroconf
  /// browsing after it, and raises a Will event before and a Did event after each add or remove.
  /// </summary>
  public sealed class SpeakerCabinet : IDisposable
  {
		public event EventHandler<SpeakerCabinetEventArgs> WillAddSpeaker;
		public event EventHandler<SpeakerCabinetEventArgs> DidAddSpeaker;
		public event EventHandler<SpeakerCabinetEventArgs> WillRemoveSpeaker;
		public event EventHandler<SpeakerCabinetEventArgs> DidRemoveSpeaker;

    private const string kLocalLinkDomain = "local.";
				
		/// <summary>
		/// Each service type here gets its own browser in Start, at the same index in
		/// mServiceBrowsers.
		/// </summary>
		private readonly string[] kSpeakerServiceStrings = {
			"_raop._tcp.",
			"_airfoilspeaker._tcp."
		};
    /// <summary>
    /// Every add, remove, lookup and iteration below locks on this list itself.
    /// </summary>
    private System.Collections.Generic.List<Speaker> mSpeakers = new System.Collections.Generic.List<Speaker>();
		
		private Mono.Zeroconf.ServiceBrowser[] mServiceBrowsers;
		private LocalSpeaker mLocalSpeaker;
		private ISyncedAudioPlayerFactory mAudioPlayerFactory;
		private ISpeakerMetadataProvider mMetadataProvider;
    private UInt32 mFlags;
    private bool mDisposed = false;

    /// <summary>
    /// Nothing is added until Start runs, so the list stays empty until then.
    /// </summary>
    internal SpeakerCabinet(ISyncedAudioPlayerFactory audioPlayerFactory, ISpeakerMetadataProvider metadataProvider, UInt32 flags)
    {
			mAudioPlayerFactory = audioPlayerFactory;
			mMetadataProvider = metadataProvider;
      mFlags = flags;
    }

    public void Start()
    {	
			Logger.Write("Adding Local Speaker");
			// The local speaker is added before any browsing begins, so it is in the list even
			// when browsing is skipped.
			mLocalSpeaker = new LocalSpeaker(mAudioPlayerFactory, Rtp.ControlConnection.DefaultLatency);
			DoAddSpeaker(mLocalSpeaker);
			Logger.Write("Local Speaker Added");			
    
      // Browsing runs only when bit 128 is set and bit 256 is clear: flags 128 browse, while 0,
      // 256 or 384 return here with only the local speaker added.
      if ((mFlags & 128u) == 0 || (mFlags & 256u) != 0) {
      	return;
      }
      
			try {			
				mServiceBrowsers = new Mono.Zeroconf.ServiceBrowser[kSpeakerServiceStrings.Length];
				for (int i = 0; i < kSpeakerServiceStrings.Length; i++) {
					mServiceBrowsers[i] = new Mono.Zeroconf.ServiceBrowser();
					mServiceBrowsers[i].ServiceAdded += OnServiceAdded;
					mServiceBrowsers[i].ServiceRemoved += OnServiceRemoved;
					mServiceBrowsers[i].Browse(kSpeakerServiceStrings[i], kLocalLinkDomain);
				}
			} catch (Mono.Zeroconf.Providers.NoProviderException ex) {
				// A missing Zeroconf provider is rethrown as the cabinet's own exception type,
				// with the original kept as the inner exception.
				throw new ZeroconfDaemonNotRunningException(null, ex);
			}
    }
    
    public void Stop()
    {
    	// When Start never browsed, or Stop already ran, the array is null and Stop does nothing,
    	// so Dispose can call it at any time.
    	if (mServiceBrowsers == null) {
    		return;
    	}
    	
			foreach (Mono.Zeroconf.ServiceBrowser serviceBrowser in mServiceBrowsers) {
				serviceBrowser.ServiceAdded -= OnServiceAdded;
				serviceBrowser.ServiceRemoved -= OnServiceRemoved;
				serviceBrowser.Dispose();
			}
			
			// Clearing the array makes a second Stop a no-op.
			mServiceBrowsers = null;
    }

    /// <summary>
    /// Static, so it reads and writes one shared IPNetworking setting for every cabinet.
    /// </summary>
    public static AddressFamily PreferredAddressFamily
    {
      get
      {
        return IPNetworking.NetworkAddress.PreferredAddressFamily;  
      }
      
      set
      {
        IPNetworking.NetworkAddress.PreferredAddressFamily = value;  
      }
    }
    
    /// <summary>
    /// These raisers run outside the list lock, so handlers may take the lock themselves.
    /// </summary>
    void OnWillAddSpeaker(Speaker speaker)
    {
      if (WillAddSpeaker != null) {
        WillAddSpeaker(this, new SpeakerCabinetEventArgs(speaker));
      }
    }

    void OnDidAddSpeaker(Speaker speaker)
    {
      if (DidAddSpeaker != null) {
        DidAddSpeaker(this, new SpeakerCabinetEventArgs(speaker));
      }
    }

    void OnWillRemoveSpeaker(Speaker speaker)
    {
      if (WillRemoveSpeaker != null) {
        WillRemoveSpeaker(this, new SpeakerCabinetEventArgs(speaker));
      }
    }

    void OnDidRemoveSpeaker(Speaker speaker)
    {
      if (DidRemoveSpeaker != null) {
        DidRemoveSpeaker(this, new SpeakerCabinetEventArgs(speaker));
      }
    }
    
    public void Reset()
    {
      Rtp.ControlConnection.SharedListener().Reset();
    }
    
    /// <summary>
    /// Will and Did events fire even when the speaker is already present; only the list insert is
    /// skipped.
    /// </summary>
    void DoAddSpeaker(Speaker speaker)
    {
      OnWillAddSpeaker(speaker);

			lock (mSpeakers) {
        if (!mSpeakers.Contains(speaker)) {
          if (speaker.SpeakerType == SpeakerType.Local) {
            mSpeakers.Insert(0, speaker);
          } else {
            mSpeakers.Add(speaker);
          }
					Console.WriteLine("Added speaker {0}", speaker.Name);
        }
      }

      OnDidAddSpeaker(speaker);
    }
    
    /// <summary>
    /// The speaker is disconnected before any event fires and disposed only after DidRemoveSpeaker
    /// handlers return.
    /// </summary>
    void DoRemoveSpeaker(Speaker speaker)
    {
    	Logger.Write("{0}::{1}({2})", "SpeakerCabinet", "DoRemoveSpeaker", speaker);	
    	speaker.DisconnectNow();
    
      OnWillRemoveSpeaker(speaker);

			lock (mSpeakers) {
        if (mSpeakers.Contains(speaker)) {
          mSpeakers.Remove(speaker);
        }
      }

      OnDidRemoveSpeaker(speaker);
      speaker.Dispose();
    }
    
    /// <summary>
    /// Matches the service name against RawSpeakerName and returns the first remote speaker that
    /// matches, or null.
    /// </summary>
    RemoteSpeaker RemoteSpeakerForNetService(Mono.Zeroconf.IResolvableService service)
    {
			lock (mSpeakers) {
				foreach (Speaker speaker in mSpeakers) {
					if (speaker is RemoteSpeaker) {
						RemoteSpeaker remote = (RemoteSpeaker) speaker;
						if (remote.RawSpeakerName == service.Name) {
							return remote;
						}
					}
				}
			}
        
      return null;
    }

    /// <summary>
    /// Hands out the internal list itself, not a copy.
    /// </summary>
    public System.Collections.Generic.IList<Speaker> AllSpeakers
    {
      get
      {
        return mSpeakers;
      }
    }
    
		/// <summary>
		/// The lock is held for the whole iteration, so adds and removes from other threads wait
		/// until it ends.
		/// </summary>
		public void ForEach(Action<Speaker> action)
		{
			lock (mSpeakers) {
				mSpeakers.ForEach(action);
			}      
		}
    
    void OnServiceRemoved(object o, Mono.Zeroconf.ServiceBrowseEventArgs args)
    {
    	// Services with no matching speaker are only logged.
    	RemoteSpeaker speaker = RemoteSpeakerForNetService(args.Service);
    	Logger.Write("Removing service {0} -> speaker {1}", args.Service.Name, speaker);
      if (speaker != null) {      
				DoRemoveSpeaker(speaker);
      }
    }

    void OnServiceAdded(object o, Mono.Zeroconf.ServiceBrowseEventArgs args)
    {
    	Logger.Write("{0}: {1}", "OnServiceAdded", args.Service.Name);
			// Already-known services are not resolved again.
			if (RemoteSpeakerForNetService(args.Service) != null) {
				return;
			}

      try {
        // The handler is attached before Resolve is called; resolve errors are logged and not
        // rethrown.
        args.Service.Resolved += OnServiceResolved;
        args.Service.Resolve();
      } catch (Exception e) {
        Logger.Write("Problem resolving Bonjour service: {0}", e);
      }
    }

    void OnServiceResolved(object o, Mono.Zeroconf.ServiceResolvedEventArgs args)
    {
    	Logger.Write("{0}: {1}", "OnServiceResolved", args.Service.Name);

			// Checked again on resolution, because the same name can resolve more than once.
			if (RemoteSpeakerForNetService(args.Service) != null) {
				return;
			}
			
			RemoteSpeaker newSpeaker = new RemoteSpeaker(args.Service, mMetadataProvider);
			DoAddSpeaker(newSpeaker);
    }
 		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);			
		}
		
		void Dispose(bool disposing)
		{
      // Browsing stops first so no speaker is added during teardown; Stop runs on every call, even
      // after disposal.
      Stop();
		
			if (!mDisposed) {
				if (disposing) {
					lock (mSpeakers) {
						foreach (Speaker speaker in mSpeakers) {
							speaker.DisconnectNow();
						}
					}

					// Runs after every speaker has been disconnected and before any has been
					// disposed.
					IPNetworking.SyncCloseSignaler.SharedSignaler.SignalClose();

					lock (mSpeakers) {							
						foreach (Speaker speaker in mSpeakers) {
							speaker.Dispose();
						}
						
						if (mLocalSpeaker != null) {
							mLocalSpeaker.Dispose();
						}
					}
			
				}
	
				mDisposed = true;
			}
		}
		
		~SpeakerCabinet()
		{
			// With false, only Stop runs and the disposed flag is set.
			Dispose(false);
		}
  }
}
