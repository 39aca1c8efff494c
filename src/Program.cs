using System.ServiceProcess;

namespace MetPPromo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Only one service is registered; ServiceBase.Run blocks until the service control
            // manager stops it.
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] { new MetElabPromo() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
