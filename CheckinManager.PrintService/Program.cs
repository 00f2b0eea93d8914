using System.ServiceProcess;

namespace CheckinManager.PrintService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hands control to the Service Control Manager; this does not run as a console
            // application.
            ServiceBase.Run(new ServiceBase[] { new ServiceMain() });
        }
    }
}
