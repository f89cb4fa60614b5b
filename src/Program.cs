/*
 * Runs Service1 as a Windows service: Main hands it to ServiceBase.Run, which blocks while the
 * service control manager calls its start and stop handlers.
 */
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Timers;

using DalviNex;
using System.Data.SqlClient;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System.Net.Mail;

namespace DalviNex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service1() };
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }
    }
}
