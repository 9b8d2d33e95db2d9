/*
 * Runs the sender's main window on its own STA thread with a message loop, then starts the COM
 * service. A COM object is created as an outside client would create one, through CoGetClassObject
 * and the factory's CreateInstance. Through IAirfoil the test sets an event handler and linked
 * volume, and waits for a test receiver to appear in the speaker list. It then connects with a
 * password, sets the volume, disconnects, and sees the speaker removed once the receiver stops.
 * Teardown runs in order: server, service, window close on its own thread, join, then a reset of
 * the shared close signaler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SymeZa.Airfoil.Remoting;
using SymeZa.Airfoil.View;
using SymeZa.AirTunes.Client.IPNetworking;
using SymeZa.AirTunes.Server;
using Xunit;

namespace SymeZa.Tests
{
	/// <summary>
	/// The sender's main window with its COM class object registered, driven as a COM client does.
	/// </summary>
	public class SenderProgramTests
	{
		[DllImport("ole32")]
		static extern int CoGetClassObject(ref Guid clsid, uint context, IntPtr serverInfo, ref Guid iid, out IntPtr classObject);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		delegate int CreateInstanceMethod(IntPtr factory, IntPtr outer, ref Guid iid, out IntPtr instance);

		class Events : IAirfoilEvents
		{
			public List<string> Added = new List<string>(), Removed = new List<string>();
			/// <summary>
			/// Events arrive on other threads, so each add happens under the object's lock.
			/// </summary>
			public void OnSpeakerAddedEvent(string speakerId) { lock (this) Added.Add(speakerId); }
			public void OnSpeakerRemovedEvent(string speakerId) { lock (this) Removed.Add(speakerId); }
		}

		static IAirfoil CreateAirfoil()
		{
			Guid clsid = typeof(AirfoilApp).GUID;
			// This GUID is IID_IClassFactory, and context 4 is CLSCTX_LOCAL_SERVER.
			Guid iidFactory = new Guid("00000001-0000-0000-C000-000000000046");
			Assert.Equal(0, CoGetClassObject(ref clsid, 4, IntPtr.Zero, ref iidFactory, out IntPtr factory));
			// A class factory's vtable holds QueryInterface, AddRef and Release in slots 0 to 2,
			// with CreateInstance in slot 3. Slot 3 is read at offset 3 * IntPtr.Size.
			IntPtr createInstance = Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), 3 * IntPtr.Size);
			Guid iidAirfoil = typeof(IAirfoil).GUID;
			Assert.Equal(0, Marshal.GetDelegateForFunctionPointer<CreateInstanceMethod>(createInstance)(factory, IntPtr.Zero, ref iidAirfoil, out IntPtr airfoil));
			return (IAirfoil)Marshal.GetObjectForIUnknown(airfoil);
		}

		/// <summary>
		/// Not inlined, so the AirfoilApp is reachable only from this frame and can be collected
		/// once it returns.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void AbandonWithHandler(AFMainWindow window)
		{
			new AirfoilApp(window).SetEventHandler(new Events());
		}

		[Fact]
		public void ComClientListsConnectsAndHearsOfSpeakers()
		{
			AFMainWindow window = null;
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread ui = new Thread(() =>
			{
				window = new AFMainWindow();
				window.Shown += (s, e) => shown.Set();
				Application.Run(window);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Assert.True(shown.WaitOne(20000));
			AirfoilService service = AirfoilService.SharedService(window);
			service.StartService();
			Server server = null;
			try
			{
				// An instance whose client let go with its handler still set is finalised.
				int references = service.ExternalReferences();
				AbandonWithHandler(window);
				// Collection and finalization repeat until the external reference count returns to
				// its earlier value, showing the abandoned instance gave up its reference.
				Assert.True(TestReceiver.WaitFor(() => { GC.Collect(); GC.WaitForPendingFinalizers(); return service.ExternalReferences() == references; }, 5));

				IAirfoil airfoil = CreateAirfoil();
				Events events = new Events();
				airfoil.SetEventHandler(events);
				airfoil.SetLinkedVolume(true);
				Assert.True(airfoil.LinkedVolume());

				string id = AirTunes.Server.Properties.Settings.Default.SpeakerId;
				server = TestReceiver.Start(Path.GetTempFileName(), "secret");
				Connection session = null;
				server.ConnectionAdded += (s, e) => session = e.Connection;
				Assert.True(TestReceiver.WaitFor(() => events.Added.Contains(id), 10));

				ISpeakerCollection speakers = airfoil.GetSpeakers();
				// The local "Computer" speaker is at index 0 and the test receiver at index 1.
				Assert.Equal(2, speakers.Count());
				Assert.Equal("Computer", speakers.Item(0).Name());
				ISpeaker speaker = speakers.Item(1);
				Assert.Equal(id, speaker.Id());
				Assert.True(speaker.RequiresPassword());

				speaker.ConnectWithPassword("secret");
				Assert.True(TestReceiver.WaitFor(() => speaker.Connected(), 10));
				speaker.SetVolume(0.5f);
				// The volume reaches the receiver's session asynchronously, so it is polled with a
				// 0.001 tolerance.
				Assert.True(TestReceiver.WaitFor(() => Math.Abs(session.PlaybackVolume - 0.5f) < 0.001f, 5));
				speaker.Disconnect();
				Assert.True(TestReceiver.WaitFor(() => !speaker.Connected(), 5));

				server.Stop();
				server = null;
				Assert.True(TestReceiver.WaitFor(() => events.Removed.Contains(id), 10));
				// Once removed, the COM speaker object reports itself invalid.
				Assert.False(speaker.IsValid());
			}
			finally
			{
				if (server != null)
					server.Stop();
				service.StopService();
				// The window is closed on its own thread through Invoke; Join waits for
				// Application.Run to return.
				window.Invoke((MethodInvoker)window.Close);
				ui.Join();
				// Closing the window signals every sender connection to close; later tests connect
				// again.
				SyncCloseSignaler.SharedSignaler.Reset();
			}
		}
	}
}
