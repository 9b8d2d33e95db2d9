using System;
using System.Windows.Forms;
using SymeZa.AirTunes.Server.Properties;
using SymeZa.AirTunes.Stubs;

namespace SymeZa.AirTunes.Server
{
	static class Program
	{
		/// <summary>
		/// Starts the receiver with its window; it listens and is announced until the window
		/// closes.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			ServerWindow window = new ServerWindow();
			Server server = new Server(window, new WavFileAudioPlayerFactory(Settings.Default.AudioOutputFile));
			server.ConnectionAdded += (sender, e) => window.AddConnection(e.Connection);
			window.Load += (sender, e) => server.Start();
			window.FormClosed += (sender, e) => server.Stop();
			Application.Run(window);
		}
	}
}
