/*
 * Runs one client session: an RTSP channel on the accepted TCP client, plus RTP audio, control and
 * timing UDP connections that all share one SyncCloseSignaler. Packets from every component feed
 * two health watchers, and the reported Health is the larger of their values. RTSP requests arrive
 * through the delegate interface to set ports, volume, peer name and metadata, or to flush audio.
 * Audio sequence events go to the control connection, and control timestamps go back to audio.
 * Callers construct, then Run; Stop moves teardown onto the Server.Invokable thread and runs it at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.Net;

using System.Net.Sockets;

using SymeZa.AirTunes.Server.Rtsp;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.AirTunes.Server.Rtp.Audio;

using SymeZa.AirTunes.Server.IPNetworking;

using System.Windows.Forms;


namespace SymeZa.AirTunes.Server
{
  public class Connection : RtspConnectionDelegate, IDisposable
  {
	public event EventHandler DidStop;
	public event EventHandler HealthChanged;
	public event EventHandler StatusTextChanged;
	public event EventHandler PlaybackVolumeChanged;
	
	
	public event EventHandler<MetadataEventArgs> MetadataChanged;
	public event EventHandler<MetadataImageEventArgs> MetadataImageChanged;

	public const string AFSMetadataTitleKey = "title";
	public const string AFSMetadataAlbumKey = "album";
	public const string AFSMetadataArtistKey = "artist";
	
	// Don't access directly, but instead find in network thread
	private TcpClient mRTSPTcpClient;

	private RtspConnection mRTSPConnection;
	private RtpAudioConnection mRTPAudioConnection;
	private RtpControlConnection mRTPControlConnection;
	private RtpTimingConnection mRTPTimingConnection;
	
	/// <summary>
	/// Passed to every component and to RealStop and Dispose, so a single SignalClose reaches all
	/// four connections together.
	/// </summary>
	private SyncCloseSignaler mCloseSignaler;
	
	/// <summary>
	/// The general watcher counts RTSP, control and timing packets. The audio watcher stays null
	/// until the first audio packet arrives.
	/// </summary>
	private ConnectionHealthWatcher mGeneralHealthWatcher;
	private ConnectionHealthWatcher mAudioHealthWatcher;
	/// <summary>
	/// Last combined health; HealthChanged is raised only when this value actually changes.
	/// </summary>
	private ConnectionHealth mHealth;

	/// <summary>
	/// Thresholds given to the general watcher for the unhappy and dead states.
	/// </summary>
	private readonly TimeSpan kGeneralUnhappyInterval = TimeSpan.FromSeconds(5.0);
	private readonly TimeSpan kGeneralDeathInterval = TimeSpan.FromSeconds(15.0);
	
	// 1.0 is a bit subjective because it is directly related to the length of the small buffering, which is subjective
	private readonly TimeSpan kAudioUnhappyInterval = TimeSpan.FromSeconds(1.0);
	private readonly TimeSpan kAudioDeathInterval = TimeSpan.FromSeconds(10.0);

	// Net-side vars
	private string mComputerName;
	
	/// <summary>
	/// The timing connection cannot be built here, because it needs the peer's timing port;
	/// SetRemotePorts creates it once the RTSP handshake supplies that port.
	/// </summary>
	internal Connection(ISyncedAudioPlayerFactory audioPlayerFactory,TcpClient tcpClient)
	{
		mRTSPTcpClient = tcpClient;
		mCloseSignaler = new SyncCloseSignaler();
		mGeneralHealthWatcher = new ConnectionHealthWatcher(kGeneralUnhappyInterval, kGeneralDeathInterval);
		mGeneralHealthWatcher.HealthChanged += new HealthWatcherHealthChanged(HealthWatcher_HealthChanged);

		Logger.Write("Making RTSP Connection");
		mRTSPConnection = new RtspConnection(tcpClient, mCloseSignaler, this);
		mRTSPConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
		mRTSPConnection.ConnectionClosed += new EventHandler(mRTSPConnection_ConnectionClosed);

		Logger.Write("Making RTP Audio Connection");
		mRTPAudioConnection = new RtpAudioConnection(audioPlayerFactory, mCloseSignaler);
		mRTPAudioConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
		mRTPAudioConnection.ReceivedNewSequenceNumber += new ReceivedNewSequenceNumberEventHandler(mRTPAudioConnection_ReceivedNewSequenceNumber);
		mRTPAudioConnection.ReceivedOldSequenceNumber += new ReceivedOldSequenceNumberEventHandler(mRTPAudioConnection_ReceivedOldSequenceNumber);

		Logger.Write("Making RTP Control Connection");
		mRTPControlConnection = new RtpControlConnection(mCloseSignaler);
		mRTPControlConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
		mRTPControlConnection.PlayTimestampTime += new PlayTimestampTimeEventHandler(mRTPControlConnection_PlayTimestampTime);

		// Will be made later
		mRTPTimingConnection = null;
	}

	/// <summary>
	/// The health watcher starts before any component can deliver packets to NotePacketReceived.
	/// </summary>
	public void Run()
	{
		mGeneralHealthWatcher.Run();
		mRTSPConnection.Run();
		mRTPControlConnection.Run();
		mRTPAudioConnection.Run();
   }
	
	/// <summary>
	/// Swaps the audio player in the packet player, reusing this session's close signaler.
	/// </summary>
	public void ResetAudioPlayer(ISyncedAudioPlayerFactory factory)
	{
		mRTPAudioConnection.PacketPlayer.ResetAudioPlayer(factory, mCloseSignaler);
	}
	
	/// <summary>
	/// mHasStopped makes repeat calls no-ops, so DidStop fires once. Closing the signaler before
	/// stopping components wakes anything blocked on it. The audio watcher and timing connection
	/// may never have been created.
	/// </summary>
	private void RealStop()
	{
		if(!mHasStopped)
		{
			mHasStopped = true;
			
			mGeneralHealthWatcher.Stop();
			if(mAudioHealthWatcher!=null)
			{
				mAudioHealthWatcher.Stop();
			}
			
			mCloseSignaler.SignalClose();
			
			mRTSPConnection.Stop();
			mRTPAudioConnection.Stop();
			mRTPControlConnection.Stop();
			if(mRTPTimingConnection != null)
			{
					mRTPTimingConnection.Stop();
			}
			
			OnDidStop(null);
		}
	}
	
	/// <summary>
	/// Off the Invokable thread the teardown is queued with BeginInvoke, so Stop returns before
	/// RealStop has run. It is also reached from the RTSP ConnectionClosed handler.
	/// </summary>
	public void Stop()
	{
		if(Server.Invokable.InvokeRequired)
		{
			Server.Invokable.BeginInvoke((MethodInvoker) delegate { 
				RealStop();
			}, null); 
		}
		else
		{
			RealStop();
		}		
	}
	
	public ConnectionHealth Health
	{
		get
		{
			return mHealth;
		}
	}
	
	/// <summary>
	/// Reads the endpoint from the RTSP socket.
	/// </summary>
	public string HumanReadablePeerAddress
	{
		get
		{
		  EndPoint remoteEndPoint = mRTSPTcpClient.Client.RemoteEndPoint;
		  return remoteEndPoint.ToString();
		}
	}
	
	public string HumanReadablePeerName
	{
		get
		{// Return nice non-Apple name or IP address
				// Falls back to the socket address until SetClientComputerName supplies a name.
				return mComputerName != null ? mComputerName : HumanReadablePeerAddress;
		}
	}
	
	public float PlaybackVolume
	{
		get
		{
		   // Defaults to full volume (1.0) if there is no audio connection.
		   return mRTPAudioConnection != null ? mRTPAudioConnection.PlaybackVolume : 1.0f;
		}
		set
		{
		   if(mRTPAudioConnection != null)
		   {
				  mRTPAudioConnection.PlaybackVolume = value;
		   }
		   
		   // Raised on every set, even when the value is unchanged.
		   OnPlaybackVolumeChanged(null);
		}
	}
	
	private bool mHasStopped;

	/// <summary>
	/// The first audio packet only creates the audio watcher; it is not counted. Creation runs
	/// synchronously on the Invokable thread. The null check is repeated there, so two packets
	/// racing past the outer check still produce a single watcher.
	/// </summary>
	private void ConnectionComponent_ReceivedPacket(object sender)
	{
		if(sender == mRTPAudioConnection)
		{
			if(mAudioHealthWatcher == null)
			{
				Server.Invokable.Invoke((MethodInvoker) delegate {
					if(mAudioHealthWatcher == null)
					{
						mAudioHealthWatcher = new ConnectionHealthWatcher(kAudioUnhappyInterval, kAudioDeathInterval);
						mAudioHealthWatcher.HealthChanged += new HealthWatcherHealthChanged(HealthWatcher_HealthChanged);
						mAudioHealthWatcher.Run();
					}
				}, null);				
			}
			else
			{
				mAudioHealthWatcher.NotePacketReceived();
			}
		}
		else
		{
			// RTSP/RTP Control/RTP Timing packet
			mGeneralHealthWatcher.NotePacketReceived();
		}
	}


	/// <summary>
	/// Takes the larger enum value. For example, if the audio watcher reports 2 and the general one
	/// 0, Health becomes 2. Before any audio arrives, only the general watcher counts.
	/// </summary>
	private void HealthWatcher_HealthChanged(ConnectionHealthWatcher watcher)
	{
		ConnectionHealth newHealth = mAudioHealthWatcher != null ? 
			(ConnectionHealth)Math.Max((int)mAudioHealthWatcher.Health, (int)mGeneralHealthWatcher.Health) : mGeneralHealthWatcher.Health;
		if(newHealth != mHealth)
		{
			mHealth = newHealth;
			OnHealthChanged(null);
		}
	}

	private void mRTSPConnection_ConnectionClosed(object sender, EventArgs e)
	{
		Stop();
	}

	/// <summary>
	/// Each new delta from the timing exchange goes straight to the audio connection's clock.
	/// </summary>
	private void mRTPTimingConnection_TimingDeltaChanged(RtpTimingConnection connection, double delta)
	{
		mRTPAudioConnection.ClockDelta = delta;
	}

	/// <summary>
	/// Hands sequence numbers seen by the audio side to the control connection.
	/// </summary>
	void mRTPAudioConnection_ReceivedOldSequenceNumber(RtpAudioConnection sender, ushort seqNum)
	{
		mRTPControlConnection.ReceivedOldSequenceNumber(seqNum);
	}

	void mRTPAudioConnection_ReceivedNewSequenceNumber(RtpAudioConnection sender, ushort seqNum, RtpResendRange missingSequenceRange)
	{
		// Includes the gap range found by the audio side, so the control connection can act on
		// missing packets.
		mRTPControlConnection.ReceivedNewSequenceNumber(seqNum, missingSequenceRange);
	}
	
	void mRTPControlConnection_PlayTimestampTime(RtpControlConnection sender, ulong timestamp, TimeSpan atTime)
	{
		// Control packets tie an RTP timestamp to a local time for audio scheduling.
		mRTPAudioConnection.SetNowPlayingTimestamp(timestamp, atTime);
	}
	
	#region Protected: Method to actually raise events
	protected virtual void OnDidStop(EventArgs e)
	{
			EventHandler handler = DidStop;
			if(handler != null)
			{
				handler(this, e);
			}
	}
	
	protected virtual void OnHealthChanged(EventArgs e)
	{
			EventHandler handler = HealthChanged;
			if(handler != null)
			{
				handler(this, e);
			}
	}

	protected virtual void OnStatusTextChanged(EventArgs e)
	{
			EventHandler handler = StatusTextChanged;
			if(handler != null)
			{
				handler(this, e);
			}
	}
	
	protected virtual void OnPlaybackVolumeChanged(EventArgs e)
	{
			EventHandler handler = PlaybackVolumeChanged;
			if(handler != null)
			{
				handler(this, e);
			}
	}
	
	protected virtual void OnMetadataChanged(MetadataEventArgs e)
	{
			EventHandler<MetadataEventArgs> handler = MetadataChanged;
			if(handler != null)
			{
				handler(this, e);
			}
	}
	
	protected virtual void OnMetadataImageChanged(MetadataImageEventArgs e)
	{
			EventHandler<MetadataImageEventArgs> handler = MetadataImageChanged;
			if(handler != null)
			{
				handler(this, e);
			}
	}

	#endregion

	#region RTSPConnectionDelegate Implementation
	// These are all called from the network thread or the flusher thread
	// that the RTSPConnection lives on
	bool RtspConnectionDelegate.GetLocalPorts(out int serverPort, out int controlPort, out int timingPort)
	{
		// Reading the timing port requires that SetRemotePorts has already created
		// mRTPTimingConnection.
		serverPort = mRTPAudioConnection.Port;
		controlPort = mRTPControlConnection.Port;
		timingPort = mRTPTimingConnection.Port;
		return true;
	}

	bool RtspConnectionDelegate.SetRemotePorts(int controlPort, int timingPort)
	{
		// Control and timing peers use the same host as the RTSP socket, with the ports the client
		// supplied.
		IPAddress remoteIP = ((IPEndPoint)mRTSPTcpClient.Client.RemoteEndPoint).Address;
		IPEndPoint timingPeerAddress = new IPEndPoint(remoteIP, timingPort);

		// Only allow one timing connection to be set up
		if(mRTPTimingConnection == null)
		{
			Logger.Write("Starting timing connection to {0}", timingPeerAddress);

			// addr is the peer's address, even this is an "any" binding
			// it sends packets to this address
			mRTPTimingConnection = new RtpTimingConnection(mCloseSignaler, timingPeerAddress);
			mRTPTimingConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
			mRTPTimingConnection.TimingDeltaChanged += new TimingDeltaEventHandler(mRTPTimingConnection_TimingDeltaChanged);
			mRTPTimingConnection.Run();
		}
		else
		{
			Logger.Write("ERROR: Trying to recreate timing connection");
		}

		// Unlike the timing connection, this is overwritten on every call.
		mRTPControlConnection.RemoteAddress = new IPEndPoint(remoteIP, controlPort);

		return true;
	}
	
	void RtspConnectionDelegate.SetParameter(string parameter, string value)
	{
		Logger.Write("Got paramater {0} = {1}", parameter, value);
	
		// Parameter names are compared case-insensitively.
		if (parameter.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "VOLUME")
		{
			System.Globalization.CultureInfo invariantCI = System.Globalization.CultureInfo.InvariantCulture;
			System.Globalization.NumberFormatInfo nfi = invariantCI.NumberFormat;
			Logger.Write("Parsing '{0}' with {1} : '{2}'", value, invariantCI.DisplayName, nfi.NumberDecimalSeparator);
			// The invariant format always treats '.' as the decimal separator, whatever the
			// machine's culture; malformed text throws.
			float vol = Single.Parse(value, nfi);

			// IAF sends -30.0 to 0.0f; so we convert that to our Internal representation
			vol = (vol / 30.0f) + 1.0f;
			vol = Math.Min(vol, 1.0f);
			vol = Math.Max(vol, 0.0f);
			PlaybackVolume = vol;
		}
	}

	void RtspConnectionDelegate.SetSamplesPerPacket(UInt32 samplesPerPacket)
	{
		// The control connection needs the packet size in samples.
		mRTPControlConnection.SamplesPerPacket = samplesPerPacket;
	}
	
	void RtspConnectionDelegate.SetClientComputerName(string name)
	{
		mComputerName = name;
		// Raises the status event because HumanReadablePeerName depends on this name.
		OnStatusTextChanged(null);
	}
	
	void RtspConnectionDelegate.RTSPRequestFlush()
	{
		// Drops buffered audio when RTSP asks for a flush.
		mRTPAudioConnection.Flush();
	}

	void RtspConnectionDelegate.SetMetadata(Dictionary<string, string> metadata)
	{
		// Metadata from RTSP is only re-raised as an event; this class keeps none of it.
		OnMetadataChanged(new MetadataEventArgs(metadata));
	}

	void RtspConnectionDelegate.SetMetadataImage(global::System.Drawing.Image img)
	{
		// The image is handed on unchanged inside the event args.
		OnMetadataImageChanged(new MetadataImageEventArgs(img));
	}

	#endregion

	#region IDisposable Members

	/// <summary>
	/// Standard dispose pattern; SuppressFinalize stops the finalizer from running later.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);		
	}

	/// <summary>
	/// Signals close before disposing the signaler, so components still waiting on it are woken
	/// first. Optional parts are disposed only if they were created.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{   
			  //clean up managed objects
			  mCloseSignaler.SignalClose();
			  mCloseSignaler.Dispose();
			  mGeneralHealthWatcher.Dispose();
			  mRTSPConnection.Dispose();
			  mRTPAudioConnection.Dispose();
			  mRTPControlConnection.Dispose();
			  if(mRTPTimingConnection != null)
			  {
					mRTPTimingConnection.Dispose();
			  }
			  if(mAudioHealthWatcher != null)
			  {
					mAudioHealthWatcher.Dispose();
			  }
		}
	}
	
	/// <summary>
	/// The finalizer passes false, so no managed members are touched.
	/// </summary>
	~Connection()
	{
		Dispose(false);
	}
	#endregion

  }
}
