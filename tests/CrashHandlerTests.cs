/*
 * Runs a child process that installs the crash handler and then throws, and checks what that
 * process leaves behind. The child runs under mono with HOME pointed at a fresh temporary
 * directory. The test polls for the crash log on that directory's Desktop and checks it for the
 * message and the exception type. It then finds the child's "Fatal Error" window with xdotool,
 * presses Return in it, and expects the child to exit with code zero. Run starts a program and
 * returns its trimmed standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SymeZa.Tests
{
	public class CrashHandlerTests
	{
		static string Run(string program, string arguments)
		{
			// Output is read to the end before WaitForExit, so a child that fills the pipe cannot
			// stall while the parent waits.
			using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output.Trim();
			}
		}

		/// <summary>
		/// The handler ends the process it runs in, so the exception is raised in a child process;
		/// the test closes the child's alert.
		/// </summary>
		[Fact]
		public void UnhandledExceptionLeavesCrashLogOnDesktopAndAlerts()
		{
			string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			string desktop = Path.Combine(home, "Desktop");
			Directory.CreateDirectory(desktop);

			ProcessStartInfo start = new ProcessStartInfo("mono", "CrashChild.exe \"disk on fire 42\"") { UseShellExecute = false };
			start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// A fresh HOME lets the test create and inspect the Desktop folder the log is written
			// to.
			start.EnvironmentVariables["HOME"] = home;
			using (Process child = Process.Start(start))
			{
				string log = Path.Combine(desktop, "SymeZa.Airfoil_Crash.log");
				// The log is polled until it holds the message, since the child writes it while
				// this process keeps running.
				Assert.True(TestReceiver.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("disk on fire 42"), 20));
				Assert.Contains("System.InvalidOperationException", File.ReadAllText(log));

				string alert = "";
				// The assignment inside the lambda keeps xdotool's last non-empty output for the
				// key press below.
				Assert.True(TestReceiver.WaitFor(() => (alert = Run("xdotool", "search --name \"Fatal Error\"")).Length > 0, 20));
				// The child must still be alive here, held open by its alert.
				Assert.False(child.HasExited);
				// xdotool lists one window id per line; only the first match gets the key press.
				Run("xdotool", "key --window " + alert.Split('\n')[0] + " Return");
				Assert.True(child.WaitForExit(20000));
				Assert.Equal(0, child.ExitCode);
			}
		}
	}
}
