/*
 * Lets COM clients create AirfoilApp objects bound to the main window this factory was built with.
 * RegisterClassObject publishes the factory for out-of-process activation and saves the
 * registration cookie in mRegid for RevokeClassObject. When registered suspended,
 * ResumeClassObject must run before clients can activate it. Each CreateInstance call builds a new
 * AirfoilApp and returns its IAirfoil pointer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

using SymeZa.Airfoil.Remoting;
using SymeZa.Airfoil.View;

namespace SymeZa.Airfoil.Remoting
{
	/// <summary>
	/// Implements IClassFactory to support remote objecting.
	/// </summary>
	internal class AirfoilClassFactory : Win32COM.IClassFactory
	{
		private uint                    mRegid;
		private AFMainWindow            mAFMainWindow;

        public AirfoilClassFactory(AFMainWindow afMainWindow)
        {
            mAFMainWindow = afMainWindow;
        }

		#region IClassFactory Members

		public void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
		{
			Logger.Write("AirfoilClassFactory::CreateInstance({0}, {1}, ...)", pUnkOuter, riid);

			// Requests for IAirfoil, IUnknown or IDispatch are all answered with the same IAirfoil
			// pointer; any other IID raises a COMException.
			if(riid == Marshal.GenerateGuidForType(typeof(IAirfoil)) ||
				riid == ComGuids.IID_IUnknown                 ||
				riid == ComGuids.IID_IDispatch)
			{
				AirfoilApp airfoilApp = new AirfoilApp(mAFMainWindow);

				try
				{
					ppvObject = Marshal.GetComInterfaceForObject(airfoilApp, typeof(IAirfoil));
				}
				catch(Exception e)
				{
					Logger.Write("Couldn't get COM interface for object: {0}", e);
					throw;
				}

				Logger.Write("AirfoilClassFactory::CreateInstance returning {0}", ppvObject);
			}
			else
			{
				throw new COMException("No interface", unchecked((int) 0x80004002));
			}
		}

		public void LockServer(bool fLock)
		{
		}

		#endregion


		public void RegisterClassObject(bool suspended)
		{
			// The class ID is derived from AirfoilApp's type, so clients must ask COM for that
			// same CLSID to reach this factory.
			Guid    iid = Marshal.GenerateGuidForType(typeof(AirfoilApp));
			
			// MULTIPLEUSE lets COM hand this factory to every client, so a later activation
			// connects to this running server instead of starting a new one. SUSPENDED keeps the
			// class hidden until ResumeClassObject is called.
			int hr = Win32COM.CoRegisterClassObject(ref iid, this, Win32COM.CLSCTX.CLSCTX_LOCAL_SERVER, Win32COM.REGCLS.MULTIPLEUSE | (suspended ? Win32COM.REGCLS.SUSPENDED : (Win32COM.REGCLS)0), out mRegid);
			if(hr != 0)
				Marshal.ThrowExceptionForHR(hr);
		}


		public void ResumeClassObject()
		{
			int hr = Win32COM.CoResumeClassObjects();
			if(hr != 0)
				Marshal.ThrowExceptionForHR(hr);
		}


		public void RevokeClassObject()
		{
			// mRegid holds the cookie set by RegisterClassObject, so this call belongs after a
			// successful registration.
			int hr = Win32COM.CoRevokeClassObject(mRegid);
			if(hr != 0)
				Marshal.ThrowExceptionForHR(hr);
		}
	}
}
