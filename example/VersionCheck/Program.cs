using System;
using System.Diagnostics;
using System.Windows.Threading;
using Telbeno.Lmo.Versioning;

namespace VersionCheck
{
    /// <summary>
    /// Does the host's part for the version check: loads the VCM config named on the command line and runs the dispatcher.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Sends Trace output, including the config load log, to the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            VersionManager versionManager = VersionManager.Current;
            // Needs the config file path or URL as the first argument.
            TelbenoVcmConfiguration.Current.Load(args[0]);
            versionManager.DisplayVersionDialog();
            // Runs the WPF message loop, so Main returns only once the dispatcher shuts down.
            Dispatcher.Run();
        }
    }
}
