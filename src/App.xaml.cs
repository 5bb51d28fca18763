using System.Windows;
using EVVOLOR.Base.Core;
using EVVOLOR.Core;

namespace EVVOLOR
{
    /// <summary>
    /// With no arguments the worker window opens and waits for a master; with arguments one role's
    /// commands run on this machine with no window.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                // CommandLine logs wrong arguments itself.
                new CommandLine(e.Args, new Logging(), new ProductConfigurationReader()).Start();
                Shutdown();
                return;
            }
            new SlaveWindow(new EVVOLORContext()).Show();
        }
    }
}
