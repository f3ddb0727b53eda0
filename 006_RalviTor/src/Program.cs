/*
 * Hosts MainService as a Windows service; ServiceBase.Run blocks until it stops.
 */
using System.ServiceProcess;

namespace RalviTor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new MainService());
        }
    }
}
