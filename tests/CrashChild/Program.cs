using System;

namespace SymeZa.Tests.CrashChild
{
	static class Program
	{
		/// <summary>
		/// Installs the sender's crash handler, then fails with the message given.
		/// </summary>
		static void Main(string[] args)
		{
			SymeZa.Airfoil.UnhandledExceptionHandler.Install();
			throw new InvalidOperationException(args[0]);
		}
	}
}
