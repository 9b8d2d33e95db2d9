/*
 * Declares the ole32 calls and COM interface shapes that a process uses to register its own class
 * object for other COM clients, and later to revoke it.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
	/// <summary>
	/// The COM runtime's class-object registration calls, from ole32.
	/// </summary>
	static class Win32COM
	{
		[ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IClassFactory
		{
			void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
			void LockServer(bool fLock);
		}

		[Flags]
		public enum CLSCTX : uint
		{
			CLSCTX_LOCAL_SERVER = 0x4
		}

		[Flags]
		public enum REGCLS : uint
		{
			/// <summary>
			/// With SUSPENDED, a registration stays hidden from clients until CoResumeClassObjects
			/// is called. MULTIPLEUSE lets one registered object serve many clients.
			/// </summary>
			MULTIPLEUSE = 1,
			SUSPENDED = 4
		}

		/// <summary>
		/// Returns an HRESULT. lpdwRegister receives the cookie that is later passed to
		/// CoRevokeClassObject.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
			CLSCTX dwClsContext, REGCLS flags, out uint lpdwRegister);

		[DllImport("ole32.dll")]
		public static extern int CoResumeClassObjects();

		[DllImport("ole32.dll")]
		public static extern int CoRevokeClassObject(uint dwRegister);
	}

	static class ComGuids
	{
		public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
		public static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
	}
}
