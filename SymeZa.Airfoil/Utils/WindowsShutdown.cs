/*
 * Enables the shutdown privilege on the current process's token, then asks Windows to log off,
 * shut down, reboot or power off. The EWX values are bit flags that can be combined with OR; for
 * example, EWX_SHUTDOWN | EWX_FORCE gives 5.
 */
using System;

using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Utils
{
	/// <summary>
	/// Uses Windows P/Invoke to gracefully shutdown the computer.
	/// </summary>
	class WindowsShutdown
	{
		internal const int SE_PRIVILEGE_ENABLED = 2;
		internal const int TOKEN_QUERY = 8;
		internal const int TOKEN_ADJUST_PRIVILEGES = 32;
		internal const String SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
		internal const int EWX_LOGOFF = 0;
		internal const int EWX_SHUTDOWN = 1;
		internal const int EWX_REBOOT = 2;
		internal const int EWX_FORCE = 4;
		internal const int EWX_POWEROFF = 8;
		internal const int EWX_FORCEIFHUNG = 16;

		/// <summary>
		/// Matches a TOKEN_PRIVILEGES holding one entry, made up of a count, a 64-bit LUID and its
		/// attribute flags; Pack=1 leaves no padding between them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)] 
		internal struct TokPriv1Luid	
		{ 
			public int Count; 
			public long Luid; 
			public int Attr; 
		}

		[DllImport("kernel32.dll", ExactSpelling=true)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("advapi32.dll", ExactSpelling=true, SetLastError=true)]
		internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok); 

		[DllImport("advapi32.dll", SetLastError=true)]
		internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

		[DllImport("advapi32.dll", ExactSpelling=true, SetLastError=true)]
		internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, 
			ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

		[DllImport("user32.dll", ExactSpelling=true, SetLastError=true)]
		internal static extern bool ExitWindowsEx(int flg, int rea); 

		[DllImport("kernel32.dll", ExactSpelling=true, SetLastError=true)]
		internal static extern bool CloseHandle(IntPtr h);

		/// <summary>
		/// Perform shutdown action.
		/// </summary>
		/// <param name="flg">Shutdown action</param>
		internal static void DoExitWin(int flg)
		{
			TokPriv1Luid TokenPriv;

			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = System.IntPtr.Zero;
			// Adjust rights are needed for AdjustTokenPrivileges, and query rights let the token
			// be read.
			OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
			TokenPriv.Count = 1;
			TokenPriv.Luid = 0;
			TokenPriv.Attr = SE_PRIVILEGE_ENABLED;
			// A null host looks the privilege up on the local system and writes its LUID straight
			// into the struct field.
			LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref TokenPriv.Luid);
			// Passing false keeps other privileges as they are and enables only the one listed; a
			// zero length and null pointers mean the previous state is not returned.
			AdjustTokenPrivileges(htok, false, ref TokenPriv, 0, System.IntPtr.Zero, System.IntPtr.Zero);
			// Passes 0 as the reason code.
			ExitWindowsEx(flg, 0); 
			CloseHandle(htok);
		}
	}
}
