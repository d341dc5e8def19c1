/*
 * Runs the program as a Windows service hosting one Service1 instance.
 */
using System.ServiceProcess;

namespace AllaLix
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new Service1());
        }
    }
}
