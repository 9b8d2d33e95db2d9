using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Mono.Zeroconf;
using SymeZa.AirTunes.Server.Properties;

namespace SymeZa.AirTunes.Server
{
	public class ConnectionEventArgs : EventArgs
	{
		public ConnectionEventArgs(Connection connection)
		{
			Connection = connection;
		}

		public Connection Connection { get; private set; }
	}

	/// <summary>
	/// The receiver: listens for senders, runs one Connection per sender until it stops, and
	/// announces itself as a speaker while it listens.
	/// </summary>
	public class Server
	{
		private static Control mInvokable;

		private ISyncedAudioPlayerFactory mAudioPlayerFactory;
		private TcpListener mListener;
		private RegisterService mAnnouncement;
		private List<Connection> mConnections = new List<Connection>();

		public event EventHandler<ConnectionEventArgs> ConnectionAdded;

		/// <summary>
		/// invokable is the main window: sessions run their UI-side work on its thread.
		/// </summary>
		public Server(Control invokable, ISyncedAudioPlayerFactory audioPlayerFactory)
		{
			mInvokable = invokable;
			mAudioPlayerFactory = audioPlayerFactory;
		}

		public static Control Invokable
		{
			get { return mInvokable; }
		}

		public int Port
		{
			get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Listens on the RtspPort setting (0 lets the system pick) and announces the speaker.
		/// </summary>
		public void Start()
		{
			mListener = new TcpListener(IPAddress.Any, Settings.Default.RtspPort);
			mListener.Start();
			Logger.Write("Listening for senders on port {0}", Port);

			Thread acceptThread = new Thread(AcceptThread);
			acceptThread.IsBackground = true;
			acceptThread.Start();

			TxtRecord txt = new TxtRecord();
			txt.Add("tp", "UDP");
			txt.Add("rast", "AFS");
			txt.Add("raver", "1.0");
			txt.Add("raAudioFormats", "ALAC");
			txt.Add("pw", String.IsNullOrEmpty(Settings.Default.Password) ? "false" : "true");

			mAnnouncement = new RegisterService();
			mAnnouncement.Name = Settings.Default.SpeakerId + "@" + Settings.Default.SpeakerName;
			mAnnouncement.RegType = "_airfoilspeaker._tcp";
			mAnnouncement.ReplyDomain = "local.";
			mAnnouncement.Port = Port;
			mAnnouncement.TxtRecord = txt;
			mAnnouncement.Register();
		}

		/// <summary>
		/// Withdraws the announcement, stops listening and stops every session.
		/// </summary>
		public void Stop()
		{
			if (mAnnouncement != null)
			{
				mAnnouncement.Dispose();
				mAnnouncement = null;
			}
			mListener.Stop();

			foreach (Connection connection in Connections)
			{
				connection.Stop();
			}
		}

		public Connection[] Connections
		{
			get
			{
				lock (mConnections)
				{
					return mConnections.ToArray();
				}
			}
		}

		private void AcceptThread()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = mListener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					// The listener was stopped.
					return;
				}
				catch (InvalidOperationException)
				{
					return;
				}

				// The peer's name is kept here: once the socket is closed, an unnamed session can no
				// longer give its address.
				string peerName = client.Client.RemoteEndPoint.ToString();
				Logger.Write("Sender connected from {0}", peerName);
				Connection connection = new Connection(mAudioPlayerFactory, client);
				connection.StatusTextChanged += (sender, e) => peerName = connection.HumanReadablePeerName;
				connection.DidStop += (sender, e) => Connection_DidStop(connection, peerName);
				lock (mConnections)
				{
					mConnections.Add(connection);
				}
				if (ConnectionAdded != null)
				{
					ConnectionAdded(this, new ConnectionEventArgs(connection));
				}
				// Run goes on the UI thread, where RealStop runs, so a sender that closes at once
				// can't stop the session while its channels are still starting.
				mInvokable.Invoke((MethodInvoker)connection.Run);
			}
		}

		private void Connection_DidStop(Connection connection, string peerName)
		{
			Logger.Write("Session with {0} stopped", peerName);
			lock (mConnections)
			{
				mConnections.Remove(connection);
			}
			connection.Dispose();
		}
	}
}
