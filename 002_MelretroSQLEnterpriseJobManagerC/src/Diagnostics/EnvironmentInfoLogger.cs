namespace Melretro.SQLEnterpriseJobManager.Common.Diagnostics
{
    using System;
    using System.Diagnostics;
    using TracerX;

    /// <summary>
    /// Logs the machine, operating system and process the service runs in, once at start.
    /// </summary>
    public static class EnvironmentInfoLogger
    {
        private static Logger _logX = Logger.GetLogger(typeof(EnvironmentInfoLogger));

        public static void Log()
        {
            using (_logX.InfoCall("EnvironmentInfoLogger.Log"))
            {
                try
                {
                    _logX.Info("Machine name: ", Environment.MachineName);
                    _logX.Info("Operating system: ", Environment.OSVersion, " ", WindowsVersion.Name, " ", WindowsVersion.Edition);
                    _logX.Info("64-bit operating system: ", Environment.Is64BitOperatingSystem, ", 64-bit process: ", Environment.Is64BitProcess);
                    _logX.Info("Processor count: ", Environment.ProcessorCount);
                    _logX.Info("CLR version: ", Environment.Version);
                    _logX.Info("User: ", Environment.UserDomainName, "\\", Environment.UserName, ", interactive: ", Environment.UserInteractive);
                    _logX.Info("Current directory: ", Environment.CurrentDirectory);
                    _logX.Info("Command line: ", Environment.CommandLine);

                    using (Process process = Process.GetCurrentProcess())
                    {
                        _logX.Info("Process: ", process.ProcessName, " (id ", process.Id, "), started ", process.StartTime,
                            ", working set ", process.WorkingSet64, " bytes");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, "EnvironmentInfoLogger.Log Exception:", ex);
                }
            }
        }
    }
}
