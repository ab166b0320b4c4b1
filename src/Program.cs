/*
 * Entry point that hands the command-line arguments to Startup.Initialize, which builds and runs
 * the host.
 */
using ClientService.Models;

namespace ClientService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            ServiceBase.Startup.Initialize(args);
        }
    }
}
