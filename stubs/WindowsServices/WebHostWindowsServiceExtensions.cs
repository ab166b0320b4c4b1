// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices, which the package registry does not serve:
// the one extension method Startup calls, handing on to System.ServiceProcess.ServiceBase.
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class WebHostWindowsServiceExtensions
    {
        /// <summary>
        /// Runs the web host as a Windows service; returns when the service stops.
        /// </summary>
        public static void RunAsService(this IWebHost host)
        {
            ServiceBase.Run(new WebHostService(host));
        }

        private class WebHostService : ServiceBase
        {
            private readonly IWebHost _host;

            public WebHostService(IWebHost host)
            {
                _host = host;
            }

            protected override void OnStart(string[] args)
            {
                _host.Start();
            }

            protected override void OnStop()
            {
                _host.StopAsync().GetAwaiter().GetResult();
                _host.Dispose();
            }
        }
    }
}
