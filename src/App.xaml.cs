/*
 * Lets only the most recently launched copy keep running. On startup it finds every process named
 * after the entry assembly's file, without extension, and kills all of them except the current
 * one.
 */
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Reflection;

namespace HardwareAgentAdmin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var processCollection =
            Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));

            // A count of one is just this process, so nothing is killed.
            if (processCollection.Length > 1)
            {
                var currentProcessId = Process.GetCurrentProcess().Id;

                foreach (Process p in processCollection)
                {
                    if (p.Id != currentProcessId)
                    {
                        p.Kill();
                    }
                }
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }
    }
}
