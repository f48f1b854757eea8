using System.ServiceProcess;

namespace actionableService
{
    /// <summary>
    /// Entry point that hands control to the service control manager; running the executable
    /// directly does not start the timer.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
