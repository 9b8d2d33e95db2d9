/*
 * Keeps one process-wide service that owns a class factory built from the main window, and writes
 * or removes the COM class registration for AirfoilApp under HKEY_CLASSES_ROOT. The first
 * SharedService call must pass the main window, because the parameterless overload throws until
 * the instance exists. StartService and StopService register and revoke the factory's class
 * object, and a counter tracks external references.
 */
namespace SymeZa.Airfoil.Remoting
{
	#region Using Directives

	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	using System.Security.Principal;
	using System.Threading;
	using System.Windows.Forms;
	using System.Windows.Forms.VisualStyles;

	using Microsoft.Win32;

	using SymeZa.Airfoil.Remoting;
	using SymeZa.Airfoil.View;

	#endregion

	// Definitions
	internal class AirfoilService
	{
		#region Fields

		/// <summary>
		/// Each AddExternalReference raises this by one and each DecreaseExternalReference lowers
		/// it by one, using Interlocked so concurrent callers do not lose updates.
		/// </summary>
		private int						mExternalReferences;

		private AirfoilClassFactory		mClassFactory;

		// This is the master singleton
		private static AirfoilService	mSharedService;

		#endregion

		#region Constructor

		private AirfoilService (AFMainWindow afMainWindow)
		{
			this.mClassFactory	= new AirfoilClassFactory (afMainWindow);
		}

		#endregion

		#region Class Methods

		public static AirfoilService SharedService (AFMainWindow afMainWindow)
		{
			// Only the first call uses afMainWindow; later calls return the existing instance and
			// ignore the argument.
			if (mSharedService == null)
			{
				mSharedService = new AirfoilService (afMainWindow);
			}

			return mSharedService; // Singleton
		}

		public static AirfoilService SharedService ()
		{
			if (mSharedService == null)
			{
				throw new ApplicationException ("Shared Service not yet initilized");
			}

			return mSharedService; // Singleton
		}

		#endregion

		#region Primary Behaviors ala Foundation Kit

		// Used by AirfoilServer to see if we can quit out
		internal void AddExternalReference ()
		{
			Interlocked.Add (ref this.mExternalReferences, 1);
		}

		internal void DecreaseExternalReference ()
		{
			Interlocked.Add (ref this.mExternalReferences, -1);
		}

		public int ExternalReferences ()
		{
			return this.mExternalReferences;
		}

		#endregion

		#region Should Be Changed by the User

		public void DoQuitEvent ()
		{
			Logger.Write ("DoQuitEvent not implemented.");
		}

		#endregion

		#region Service Methods

		public void StartService ()
		{
			// StopService undoes this by calling RevokeClassObject on the same factory.
			this.mClassFactory.RegisterClassObject (false);
		}

		public void StopService ()
		{
			this.mClassFactory.RevokeClassObject ();
		}

		#endregion
		#region Windows Class Registration

		public static void RegisterInRegistry ()
		{
			// The key name is CLSID\ followed by AirfoilApp's type GUID in braced "B" format, the
			// same path used by every method in this region.
			Console.WriteLine ("Attempting to register in registry");

			// Specifying the exe path instead of NULL: zero refs exit issues
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey (
					"CLSID\\" + Marshal.GenerateGuidForType(
						typeof (AirfoilApp)).ToString ("B")
					))
			{
				using (RegistryKey localServer32 = key.CreateSubKey ("LocalServer32"))
				{
					// Writes the key's default value, so the LocalServer32 entry names this
					// executable.
					localServer32.SetValue (null, Application.ExecutablePath);
				}
			}
			// Reopens the key writable and deletes any InprocServer32 subkey; passing false means
			// a missing subkey does not throw.
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey (
					"CLSID\\" + Marshal.GenerateGuidForType (
						typeof (AirfoilApp)).ToString ("B"), true))
			{
				key.DeleteSubKeyTree ("InprocServer32", false);
			}
		}

		public static void UnregisterFromRegistry ()
		{
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey (
				"CLSID\\" + Marshal.GenerateGuidForType (
				typeof (AirfoilApp)).ToString ("B"), true))
			{
				// OpenSubKey returns null when the class was never registered, so unregistering
				// then does nothing.
				if (key != null)
				{
					key.DeleteSubKeyTree ("LocalServer32", false);
				}
			}
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey (
				"CLSID\\" + Marshal.GenerateGuidForType (
				typeof (AirfoilApp)).ToString ("B"), true))
			{
				if (key != null)
				{
					key.DeleteSubKeyTree ("InprocServer32", false);
				}
			}
		}

		#endregion
	}
}
