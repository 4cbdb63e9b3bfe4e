using System.ServiceProcess;

namespace VelvaBex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            
            // The host's constructor sets up logging before ServiceBase.Run hands control to the
            // Service Control Manager.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ObroMexServiceHost()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
