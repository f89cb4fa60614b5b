/*
 * Registers the monitoring service with Windows; the RunInstaller attribute lets install tooling
 * find this class. InitializeComponent pairs a process installer, which picks the account, with a
 * service installer, which sets name and description.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

using DalviNex;
using System.Data.SqlClient;
using System.Configuration;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System.Net.Mail;
using System.ComponentModel;
using System.Configuration.Install;

namespace DalviNex
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        public ProjectInstaller()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// LocalSystem needs no credentials, so user and password stay null; ServiceName must match
        /// the name Service1 gives itself.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            //
            // serviceProcessInstaller1
            //
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            //
            // serviceInstaller1
            //
            this.serviceInstaller1.Description = "Monitors Websites and Web services";
            this.serviceInstaller1.DisplayName = "DalviNex";
            this.serviceInstaller1.ServiceName = "DalviNex";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
