// A COM client of the sender: it starts the real sender in this process, gets its registered
// class object through CoGetClassObject, creates Airfoil3.Application through it and drives the
// API. Usage: ComClient [password]
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SymeZa.Airfoil.Remoting;

class Program
{
	static Guid IID_IClassFactory = new Guid("00000001-0000-0000-C000-000000000046");

	// IClassFactory::CreateInstance, the fourth entry of the factory's vtable.
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	delegate int CreateInstanceMethod(IntPtr factory, IntPtr outer, ref Guid iid, out IntPtr instance);

	[DllImport("ole32")]
	static extern int CoGetClassObject(ref Guid clsid, uint context, IntPtr serverInfo, ref Guid iid, out IntPtr classObject);

	[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
	public class Events : IAirfoilEvents
	{
		public void OnSpeakerAddedEvent(string speakerId) { Console.WriteLine("added: " + speakerId); }
		public void OnSpeakerRemovedEvent(string speakerId) { Console.WriteLine("removed: " + speakerId); }
	}

	static void Main(string[] args)
	{
		Thread sender = new Thread(() => typeof(IAirfoil).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
		sender.SetApartmentState(ApartmentState.STA);
		sender.IsBackground = true;
		sender.Start();

		Guid clsid = new Guid("47E0A635-067E-4931-8D8C-C1E3B3BA700A");
		Guid iidFactory = IID_IClassFactory;
		IntPtr factoryPointer = IntPtr.Zero;
		while (CoGetClassObject(ref clsid, 4, IntPtr.Zero, ref iidFactory, out factoryPointer) != 0)
			Thread.Sleep(100);

		IntPtr vtable = Marshal.ReadIntPtr(factoryPointer);
		CreateInstanceMethod createInstance = Marshal.GetDelegateForFunctionPointer<CreateInstanceMethod>(Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size));
		Guid iidAirfoil = typeof(IAirfoil).GUID;
		Marshal.ThrowExceptionForHR(createInstance(factoryPointer, IntPtr.Zero, ref iidAirfoil, out IntPtr airfoilPointer));
		IAirfoil airfoil = (IAirfoil)Marshal.GetObjectForIUnknown(airfoilPointer);
		airfoil.SetEventHandler(new Events());
		airfoil.SetLinkedVolume(true);
		Console.WriteLine("linked volume: " + airfoil.LinkedVolume());

		Thread.Sleep(3000);
		ISpeakerCollection speakers = airfoil.GetSpeakers();
		ISpeaker remote = null;
		for (int i = 0; i < speakers.Count(); i++)
		{
			ISpeaker speaker = speakers.Item(i);
			Console.WriteLine("speaker {0}: {1} ({2}) connected={3} password={4}", i, speaker.Name(), speaker.Id(), speaker.Connected(), speaker.RequiresPassword());
			if (i > 0 && remote == null)
				remote = speaker;
		}

		if (remote != null)
		{
			if (remote.RequiresPassword())
				remote.ConnectWithPassword(args.Length > 0 ? args[0] : "");
			else
				remote.Connect();
			for (int i = 0; i < 50 && !remote.Connected(); i++)
				Thread.Sleep(100);
			Console.WriteLine("{0} connected: {1}", remote.Name(), remote.Connected());
			remote.SetVolume(0.5f);
			Thread.Sleep(3000);
			Console.WriteLine("{0} volume: {1}", remote.Name(), remote.Volume());
			remote.Disconnect();
			Thread.Sleep(1000);
			Console.WriteLine("{0} connected: {1}", remote.Name(), remote.Connected());
		}

		// Speakers that come and go meanwhile are printed by the event handler.
		Thread.Sleep(15000);

		// The sender ends as when its window is closed: its capture, audio and command threads stop.
		Form window = Application.OpenForms[0];
		window.Invoke((MethodInvoker)window.Close);
		sender.Join();
	}
}
