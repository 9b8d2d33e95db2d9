using System;
using System.Globalization;

namespace SymeZa
{
	/// <summary>
	/// How much detail a log line carries; lines above Logger.Verbosity are not written.
	/// </summary>
	public enum LogVerbosity
	{
		Normal = 1,
		Verbose = 3
	}

	/// <summary>
	/// The log every part writes to: one line per call on standard error.
	/// </summary>
	public static class Logger
	{
		public enum LogLevel
		{
			Normal = 1,
			MassiveCrazyDebug = 5
		}

		/// <summary>
		/// Lines with a higher level are dropped. Plain Write calls are level 1.
		/// </summary>
		public static int Verbosity = 1;

		public static void Write(string format, params object[] args)
		{
			Write(1, format, args);
		}

		public static void Write(LogVerbosity verbosity, string format, params object[] args)
		{
			Write((int)verbosity, format, args);
		}

		public static void Write(LogLevel level, string message)
		{
			Write((int)level, message);
		}

		public static void Write(int level, string format, params object[] args)
		{
			if (level > Verbosity)
			{
				return;
			}

			// Without arguments the text is written as given, so braces in it need no escaping.
			string line = (args == null || args.Length == 0) ? format : String.Format(CultureInfo.InvariantCulture, format, args);
			Console.Error.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, line);
		}
	}
}
