using System;
using System.Windows.Forms;
using SymeZa.Airfoil.Remoting;
using SymeZa.Airfoil.View;

namespace SymeZa.Airfoil
{
	static class Program
	{
		/// <summary>
		/// /regserver and /unregserver register the COM class in the registry, or remove it, and
		/// exit. Otherwise the main window runs, with the COM class object registered meanwhile.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			UnhandledExceptionHandler.Install();

			if (args.Length > 0 && args[0] == "/regserver")
			{
				AirfoilService.RegisterInRegistry();
				return;
			}
			if (args.Length > 0 && args[0] == "/unregserver")
			{
				AirfoilService.UnregisterFromRegistry();
				return;
			}

			Application.EnableVisualStyles();
			AFMainWindow window = new AFMainWindow();
			AirfoilService service = AirfoilService.SharedService(window);
			service.StartService();
			try
			{
				Application.Run(window);
			}
			finally
			{
				service.StopService();
			}
		}
	}
}
