/*
 * Installs a handler for exceptions that no other code catches. The handler writes a crash log to
 * the desktop and shows an alert that gives either the log's file name or, if writing failed, the
 * exception type, message and stack trace. It then ends the process. Install must run before the
 * failure for the handler to see it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Model = SymeZa.Airfoil.Modal;
using System.Windows.Forms;
using View = SymeZa.Airfoil.View;
using System.IO;

namespace SymeZa.Airfoil
{
	class UnhandledExceptionHandler
	{
		/// <summary>
		/// Joins the desktop folder, a separator and DumpFile; for an assembly named X the file is
		/// X_Crash.log on the desktop.
		/// </summary>
		public static String DumpPath
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) +
					Path.DirectorySeparatorChar + DumpFile;
			}
		}
		public static String DumpFile
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Name + "_Crash.log";
			}
		}

		public static void Install()
		{
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
		}
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Any failure while logging or showing the alert is swallowed, so the process still
			// reaches Environment.Exit.
			try
			{
				// ExceptionObject need not be an Exception, in which case this is null and every
				// later step reports "null exception" instead.
				Exception exception = e.ExceptionObject as Exception;

				bool success = DumpException(DumpPath, exception);

				String exceptionType = exception == null ? "null exception" : exception.GetType().FullName;

				String message;
				if (success)
				{
					message = String.Format("Oh no! {0} crashed! We're terribly sorry about this. " +
						"A crash debug file has been generated and should be on your desktop as {1}. " + 
						"Please send this file to the developers to help fix this problem.",
						Assembly.GetExecutingAssembly().GetName().Name, DumpFile);
				}
				else
				{
					message = String.Format("Oh no! {0} crashed! We're terribly sorry about this. " +
						"We were unable to generate a crash debug file, please contact the developers with the following information:{1}",
						Assembly.GetExecutingAssembly().GetName().Name,
						Environment.NewLine + Environment.NewLine + exceptionType + Environment.NewLine +
						(exception == null ? "no info" : exception.Message + exception.StackTrace));
				}


				View.AlertBox.Show(null, "Fatal Error", message, View.AlertContextIcons.Error);
				Application.Exit();   
			}
			catch (Exception)
			{
			}
			// Runs whether or not the alert succeeded and ends the process with exit code 0.
			Environment.Exit(0);
		}
		/// <summary>
		/// File.CreateText replaces any earlier log. The loop walks the InnerException chain,
		/// numbering levels from 0, and adds the error codes for socket exceptions. Any write
		/// failure returns false, but finally still flushes and closes whatever was written.
		/// </summary>
		private static bool DumpException(String dumpFile, Exception exception)
		{
			StreamWriter writer = null;
			try
			{
				writer = File.CreateText(dumpFile);

				writer.WriteLine("--------------------------------------------");
				writer.WriteLine("Crash occured in {0} at {1}: {2}",
					Assembly.GetExecutingAssembly().GetName().Name,
					DateTime.Now,
					exception == null ? "null exception" : exception.GetType().FullName);

				Exception current = exception;
				int level = 0;
				while (current != null)
				{
					writer.WriteLine("------------- exception level {0} -------------", level);
					writer.WriteLine("Message:");
					writer.WriteLine(current.Message);
					writer.WriteLine("Source");
					writer.WriteLine(current.Source);
					writer.WriteLine("Stack Trace:");
					writer.WriteLine(current.StackTrace);
					writer.WriteLine("Target Site:");
					writer.WriteLine(current.TargetSite);
					if (current is System.Net.Sockets.SocketException)
						writer.WriteLine("Exception is SocketException: {0} : {1} : {2}",
							(current as System.Net.Sockets.SocketException).SocketErrorCode,
							(current as System.Net.Sockets.SocketException).ErrorCode,
							(current as System.Net.Sockets.SocketException).NativeErrorCode);
					writer.WriteLine("----end exception----");

					current = current.InnerException;
					level++;
				}
				writer.WriteLine("-------- end dump --------");
			}
			catch
			{
				return false;
			}
			finally
			{
				if (writer != null)
				{
					writer.Flush();
					writer.Close();
					writer.Dispose();
				}
			}  
			return true;
		}
	}
}
