using System;
using System.Linq;
using System.ServiceProcess;

namespace Melretro.SQLEnterpriseJobManager.Service
{
    internal static class Program
    {
        /// <summary>
        /// Runs the service under the service control manager (mono-service under Mono), or from a
        /// console (interactive, or with the argument -console) until Ctrl-C.
        /// </summary>
        private static void Main(string[] args)
        {
            SjmWindowsService service = new SjmWindowsService();

            if (Environment.UserInteractive || args.Any(arg => string.Equals(arg, "-console", StringComparison.OrdinalIgnoreCase)))
                service.RunFromConsole();
            else
                ServiceBase.Run(service);
        }
    }
}
