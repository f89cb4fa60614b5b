using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviNex.Tests
{
    /// <summary>
    /// Start, stop and install, as mono-service and installutil run them.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Calls a non-public member of Service1, as the service host does.
        /// </summary>
        internal static object Call(Service1 service, string method, params object[] args)
        {
            return typeof(Service1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        /// <summary>
        /// Stops the timer that Service1 enables, so that no pass runs by itself during the tests.
        /// </summary>
        internal static Service1 StopTimer(Service1 service)
        {
            ((System.Timers.Timer)typeof(Service1).GetField("stmUrlCheck", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Stop();
            return service;
        }

        [Fact]
        public void StartAndStopAreLogged()
        {
            string logfile = ConfigurationManager.AppSettings["logfile"];
            File.Delete(logfile);
            Service1 service = new Service1();
            Call(service, "OnStart", new object[] { new string[0] });
            Call(service, "OnStop");
            StopTimer(service);

            string[] lines = File.ReadAllLines(logfile).Where(l => l.Trim().Length > 0).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("Started successfully. ", lines[0]);
            Assert.EndsWith("Timer started at 60000 millisecond intervals ", lines[1]);
            Assert.EndsWith("Service Stopped ", lines[2]);
        }

        [Fact]
        public void InstallerRegistersTheService()
        {
            // installutil makes each public type marked RunInstaller(true) and installs and commits it.
            Installer installer = (Installer)System.Activator.CreateInstance(typeof(Service1).Assembly.GetTypes()
                .Single(t => RunInstallerAttribute.Yes.Equals(t.GetCustomAttributes(typeof(RunInstallerAttribute), false).FirstOrDefault())));
            installer.Context = new InstallContext();
            IDictionary state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);

            Assert.Equal("DalviNex", installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
