using System;
using System.Windows;

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
		// Function in Startup event is used to handle args
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// Create and show main window
			MainWindow main = new MainWindow();
			// The main window is assigned before OpenStartupFile runs, so the file is loaded
			// before the window is shown.
			this.MainWindow = main;

			// Read parameters from command line - to open by double click (only .tdr, .sbk or .csv)
			if (e.Args.Length == 1)
			{
				string FileName = e.Args[0];
				// Only these extensions are opened, in any case. Any other single argument is
				// ignored.
				if (FileName.EndsWith(".tdr", StringComparison.OrdinalIgnoreCase) || FileName.EndsWith(".sbk", StringComparison.OrdinalIgnoreCase) || FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
				{
					main.OpenStartupFile(FileName);
				}
			}

			main.Show();
		}

	}
}
