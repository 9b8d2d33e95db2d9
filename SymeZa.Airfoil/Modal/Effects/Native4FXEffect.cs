/*
 * Loads a native 4FX effect library, calls its exported main_4fx to get a pointer to the plugin's
 * descriptor struct, and copies that struct into managed memory. The function pointers in the copy
 * become delegates, and every later call passes the native descriptor pointer as its first
 * argument. Parameters are read and written through those delegates. The effect counts as "zero"
 * when every parameter is exactly 0.5. Each change that can flip that state compares it before and
 * after, raising OnZeroDidChange on a flip, and then calls Save. Presets go through the
 * dispatcher, and their names are cached after the first read.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Modal.Effects
{
	class Native4FXEffect : PresetableAudioEffect
	{
		#region Structs / Enums
		/// <summary>
		/// The sequential layout must mirror the native descriptor field for field, because a moved
		/// or missing field shifts every later field, including the function pointers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct effect4fx
		{
			public int Magic;
			public int Version;

			/// <summary>
			/// The native field is a pointer to a null-terminated ANSI string, which PtrToStructure
			/// copies into a managed String.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public String Uid;
			public int Flags;
			public int NumPresets;
			public int NumParams;
			public int NumInputs;
			public int NumOutputs;

			public IntPtr PluginData;
			public int Reserved;

			public IntPtr FPtrDispatcher;
			public IntPtr FPtrProcess;
			public IntPtr FPtrReset;
			public IntPtr FPtrSetParameter;
			public IntPtr FPtrGetParameter;
		}

		/// <summary>
		/// The values start at 0 and rise by one in declaration order, so each command's opcode is
		/// its position; inserting or reordering entries changes what the plugin receives.
		/// </summary>
		private enum DispatcherCommands : int
		{
			k4fxOpen,
			k4fxClose,
			k4fxSetPreset,
			k4fxGetPreset,
			k4fxSetPresetName,
			k4fxGetPresetName,
			k4fxGetParamLabel,
			k4fxGetParamDisplay,
			k4fxGetParamName,
			k4fxSetSampleRate,
			k4fxSetBlockSize,
			k4fxEditorGetView,
			k4fxEditorClose,
			k4fxGetChunk,
			k4fxSetChunk,
			k4fxPluginName,
			k4fxGetControl,
			k4fxSetControl,
			k4fxStartProcessing,
			k4fxStopProcessing,

		}
		#endregion

		[DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true,
		CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

		[DllImport("kernel32", SetLastError = true)]
		private static extern IntPtr LoadLibrary(String lpFileName);


		#region Delegates
		/// <summary>
		/// The byte array is passed as a pointer to its data; preset-name queries pass a 256-byte
		/// buffer and the other commands pass null.
		/// </summary>
		private delegate int Delegate_dispatcher(IntPtr fx, DispatcherCommands cmd, int idx, int val, Byte[] ptr, float fval);
		private delegate IntPtr Delegate_main_4fx();
		private delegate float Delegate_getParameter(IntPtr fx, int index);
		private delegate void Delegate_process(IntPtr fx, IntPtr[] inputs, IntPtr[] outputs, int frames);
		private delegate void Delegate_reset(IntPtr fx);
		private delegate void Delegate_setParameter(IntPtr fx, int index, float parameter);
		#endregion

		private String mDllName;
		/// <summary>
		/// This snapshot is taken once in the constructor, so NumParams and NumPresets read from it
		/// are never refreshed from the native side.
		/// </summary>
		private effect4fx mEffects4fxCopy;
		/// <summary>
		/// Native descriptor pointer returned by main_4fx and passed as the first argument to every
		/// plugin call.
		/// </summary>
		private IntPtr mEffects4fx;
		private Delegate_dispatcher mDispatcher;
		private Delegate_process mProcess;
		private Delegate_reset mReset;
		private Delegate_setParameter mSetParameter;
		private Delegate_getParameter mGetParameter;

		/// <summary>
		/// Cache of preset names, null until PresetNames is first read.
		/// </summary>
		private String[] mPresets;

		/// <summary>
		/// Both failures throw Win32Exception, which picks up the last Win32 error because the
		/// imports set SetLastError.
		/// </summary>
		public Native4FXEffect(String dllName)
		{
			mDllName = dllName;
			IntPtr library = LoadLibrary(dllName);

			if (library == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception();

			IntPtr func = GetProcAddress(library, "main_4fx");
			if (func == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception();

			Delegate_main_4fx main4fx = (Delegate_main_4fx)Marshal.GetDelegateForFunctionPointer(
				func, typeof(Delegate_main_4fx));

			mEffects4fx = main4fx();

			// This must precede SetupStructDelegates, which reads the function pointers from this
			// copy.
			mEffects4fxCopy = (effect4fx)Marshal.PtrToStructure(mEffects4fx, typeof(effect4fx));
			SetupStructDelegates();

			// Load runs only after all delegates exist, and OnZeroDidChange is raised only when it
			// returns true.
			if (Load())
				OnZeroDidChange(EventArgs.Empty);
		}

		/// <summary>
		/// Turns each function pointer in the descriptor copy into a typed delegate; a signature
		/// that does not match the native one corrupts the call.
		/// </summary>
		private void SetupStructDelegates()
		{
			mDispatcher = (Delegate_dispatcher)Marshal.GetDelegateForFunctionPointer(
				mEffects4fxCopy.FPtrDispatcher, typeof(Delegate_dispatcher));

			mProcess = (Delegate_process)Marshal.GetDelegateForFunctionPointer(
				mEffects4fxCopy.FPtrProcess, typeof(Delegate_process));

			mReset = (Delegate_reset)Marshal.GetDelegateForFunctionPointer(
				mEffects4fxCopy.FPtrReset, typeof(Delegate_reset));

			mSetParameter = (Delegate_setParameter)Marshal.GetDelegateForFunctionPointer(
				mEffects4fxCopy.FPtrSetParameter, typeof(Delegate_setParameter));

			mGetParameter = (Delegate_getParameter)Marshal.GetDelegateForFunctionPointer(
				mEffects4fxCopy.FPtrGetParameter, typeof(Delegate_getParameter));
		}
		protected override string SettingName
		{
			get { return mDllName; }
		}

		public override int NumberOfParameters
		{
			get { return mEffects4fxCopy.NumParams; }
		}
		/// <summary>
		/// Indices outside 0 to NumParams-1 throw before any native call. The setter reads IsZero
		/// before and after the write, which scans every parameter twice, and raises the event only
		/// if the state flipped.
		/// </summary>
		public override float this[int i]
		{
			get 
			{
				if (i < 0 || i >= mEffects4fxCopy.NumParams)
					throw new ArgumentOutOfRangeException();

				return mGetParameter(mEffects4fx, i);
			}
			set 
			{
				if (i < 0 || i >= mEffects4fxCopy.NumParams)
					throw new ArgumentOutOfRangeException();

				bool prevZero = IsZero;
				mSetParameter(mEffects4fx, i, value);
				
				if (prevZero != IsZero)
					OnZeroDidChange(null);


				Save();
			}
		}
		/// <summary>
		/// Uses exact float equality against 0.5f, so 0.5000001 counts as non-zero; with zero
		/// parameters the result is true.
		/// </summary>
		public override bool IsZero
		{
			get 
			{
				for (int i = 0; i < mEffects4fxCopy.NumParams; i++)
					if (mGetParameter(mEffects4fx, i) != 0.5f)
						return false;
				return true;
			}
		}
		/// <summary>
		/// Writes 0.5 to each parameter and then resets the plugin. The event fires only when the
		/// effect was not already zero, with no recheck afterwards.
		/// </summary>
		public override void ZeroAll()
		{
			bool prevZero = IsZero;
			for (int i = 0; i < mEffects4fxCopy.NumParams; i++)
				mSetParameter(mEffects4fx, i, 0.5f);

			mReset(mEffects4fx);

			if (!prevZero)
				OnZeroDidChange(null);

			Save();
		}
		/// <summary>
		/// Expects two channels, left in buffer[0] and right in buffer[1]. Each is copied into
		/// unmanaged memory at 4 bytes per float, so 512 samples take 2048 bytes, and separate
		/// output blocks are allocated. The frame count comes from buffer[0].Length, and the
		/// results overwrite the input arrays in place.
		/// </summary>
		public override void ProcessAudio(float[][] buffer)
		{
			IntPtr bufferLeft = IntPtr.Zero;
			IntPtr bufferRight = IntPtr.Zero;
			IntPtr bufferLeftOutput = IntPtr.Zero;
			IntPtr bufferRightOutput = IntPtr.Zero;
			try
			{
				//copy the input audio to our buffers
				bufferLeft = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * buffer[0].Length);
				System.Runtime.InteropServices.Marshal.Copy(buffer[0], 0, bufferLeft, buffer[0].Length);
				bufferRight = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * buffer[1].Length);
				System.Runtime.InteropServices.Marshal.Copy(buffer[1], 0, bufferRight, buffer[1].Length);

				//allocate our OUTPUT buffers
				bufferLeftOutput = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * buffer[0].Length);
				bufferRightOutput = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * buffer[1].Length);

				//setup marshaling
				IntPtr[] inChannels = new IntPtr[2]
				{
					bufferLeft, bufferRight
				};
				IntPtr[] outChannels = new IntPtr[2]
				{
					bufferLeftOutput, bufferRightOutput 
				};

				//process audio w/ native code
				mProcess(mEffects4fx, inChannels, outChannels, buffer[0].Length);

				//copy marshaled output back to audio
				System.Runtime.InteropServices.Marshal.Copy(bufferLeftOutput, buffer[0], 0, buffer[0].Length);
				System.Runtime.InteropServices.Marshal.Copy(bufferRightOutput, buffer[1], 0, buffer[0].Length);
			}
			finally
			{
				// Frees whatever was allocated even if a later allocation or the native call
				// threw; pointers still IntPtr.Zero were never allocated.
				if (bufferLeft != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.FreeHGlobal(bufferLeft);
				if (bufferRight != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.FreeHGlobal(bufferRight);
				if (bufferLeftOutput != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.FreeHGlobal(bufferLeftOutput);
				if (bufferRightOutput != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.FreeHGlobal(bufferRightOutput);
			}
		}

		#region PresetableAudioEffect Members

		/// <summary>
		/// On the first read, asks the dispatcher for each preset's name into a reused 256-byte
		/// buffer. It takes the bytes up to the first zero, or all 256 if there is none, and
		/// decodes them as UTF-8. Later renames are not seen because the result is cached.
		/// </summary>
		public override String[] PresetNames
		{
			get 
			{
				if (mPresets == null)
				{
					mPresets = new String[mEffects4fxCopy.NumPresets];
					
					Byte[] buffer = new Byte[256];
					for (int i = 0; i < mEffects4fxCopy.NumPresets; i++)
					{
						mDispatcher(mEffects4fx, DispatcherCommands.k4fxGetPresetName, i, 0, buffer, 0.0f);
						int j = 0;
						for (; j < buffer.Length; j++)
							if (buffer[j] == 0)
								break;
						mPresets[i] = System.Text.UTF8Encoding.UTF8.GetString(buffer, 0, j);
					}
				}

				return mPresets;
			}
		}

		/// <summary>
		/// Linear search with exact, case-sensitive string comparison; the first matching index is
		/// sent as the preset number. Returns false without calling Save when no name matches.
		/// </summary>
		public override bool LoadPreset(string name)
		{
			String[] presets = PresetNames;
			for (int i = 0; i < presets.Length; i++)
			{
				if (presets[i] == name)
				{
					bool prevZero = IsZero;
					mDispatcher(mEffects4fx, DispatcherCommands.k4fxSetPreset, i, 0, null, 0.0f);
					if (prevZero != IsZero)
						OnZeroDidChange(null);

					Save();
					return true;
				}
			}

			return false;
		}

		public override string NameOfLoadedPreset
		{
			get 
			{
				// The dispatcher's return value is used directly as an array index, so a value
				// outside the preset count throws IndexOutOfRangeException.
				int which = mDispatcher(mEffects4fx, DispatcherCommands.k4fxGetPreset, 0, 0, null, 0.0f);
				return PresetNames[which];
			}
		}

		#endregion
	}
}
