/*
 * Windows service that polls web addresses on a timer and records their state in a database. Each
 * tick loads the authorised monitors and fetches each URL through getURL, which returns its result
 * in the public fields bFail, sReponse and tsResponseTime; the tick reads them right after each
 * call, so passes are serialised by a lock. Each check writes an Up or Down log row. Failures and,
 * where enabled, changed response bodies are mailed to the monitor's subscribers, and errors go to
 * a text file through WriteLog.
 */
using System;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

using DalviNex;
using DalviNex.CollectionClasses;
using DalviNex.EntityClasses;
using DalviNex.HelperClasses;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System.Net.Mail;
using System.Net;

namespace DalviNex
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Created and enabled in InitializeComponent with a one-minute default; OnStart replaces
        /// the interval. Elapsed can fire on thread-pool threads, so ticks may overlap.
        /// </summary>
        private System.Timers.Timer stmUrlCheck;
        public bool bFail = false; // If set to true, the web request has failed
        public TimeSpan tsResponseTime = new TimeSpan(); // Elapsed Milliseconds for web response
        /// <summary>
        /// Holds the exception message instead of the body when the request fails.
        /// </summary>
        public string sReponse = ""; // The httpresponse as text. 
        /// <summary>
        /// Held by the pass in stmUrlCheck_Elapsed, as passes share the fields above.
        /// </summary>
        private readonly object oPassLock = new object();
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        public Service1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Quick Log File Writer
        /// </summary>
        /// <param name="Message"></param>
        private void WriteLog(string Message)
        {
             
                // The path comes from the logfile setting; OpenOrCreate plus the seek to the end
                // makes each call append, creating the file on first use.
                FileStream fs = new FileStream(System.Configuration.ConfigurationSettings.AppSettings.Get("logfile").ToString(), FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);

                // Write to the file using StreamWriter class 
                m_streamWriter.WriteLine("R2M v1.0.0.2 RC: " + DateTime.Now + " " + Message + " \n");


                m_streamWriter.Flush();
                m_streamWriter.Close(); 
        } 

        /// <summary>
        /// Email alert subscribers
        /// </summary>
        /// <param name="iMonitorID"></param>
        /// <param name="sMessage"></param>
        private void EmailSubscribers(int iMonitorID,string sMessage)
        {
          // Loads every subscriber of the given monitor; with none, no mail is sent.
          SubscriberCollection colSubscribers = new SubscriberCollection();
          colSubscribers.GetMulti(new PredicateExpression(SubscriberFields.MonitorId == iMonitorID));
          foreach (var oSubscriber in colSubscribers)
           {
                //Email to subsribers...
               try
               {
                   // Sender and subject come from the Mail.From and Mail.Subject settings, and the
                   // host from SMTP.Server; each subscriber gets a separate mail.
                   MailMessage theMail = new MailMessage(System.Configuration.ConfigurationSettings.AppSettings.Get("Mail.From").ToString(), oSubscriber.EmailAddress, System.Configuration.ConfigurationSettings.AppSettings.Get("Mail.Subject").ToString(), sMessage);
                   SmtpClient client = new SmtpClient();
                   client.Host = System.Configuration.ConfigurationSettings.AppSettings.Get("SMTP.Server").ToString();
                   client.Send(theMail);
               }
               catch (Exception ex)
               {
                   // A failed send is logged, and the loop goes on to the next subscriber.
                   WriteLog(ex.Message.ToString());
               }

            }
               
            
        }

        #region "Service Control"
        /// <summary>
        /// Service Starting, begin timer 
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        { 
             
            WriteLog("Started successfully.");
              // Monitor.Frequency is in minutes and becomes milliseconds through the two
              // multiplications, so 5 gives 300000 ms. A missing or non-numeric setting throws
              // here.
              int iInterval = int.Parse(System.Configuration.ConfigurationSettings.AppSettings.Get("Monitor.Frequency").ToString());
              iInterval = iInterval * 1000;
              iInterval = iInterval * 60;
              stmUrlCheck.Interval = iInterval;
              stmUrlCheck.Start(); 
            WriteLog("Timer started at " + iInterval.ToString() + " millisecond intervals");
        }
        protected override void OnStop()
        {
            WriteLog("Service Stopped");
        }
        #endregion

        /// <summary>
        /// Get the URL and set the class level variables with the returns
        /// </summary>
        /// <param name="sURL"></param>
        private void getURL(string sURL)
        {
            // Elapsed time is taken after success and failure alike, so Down rows also carry a
            // response time.
            DateTime dtStart = DateTime.Now;
            // Assumed failed until the body is fully read, so any exception leaves bFail true.
            bFail = true;
            sReponse = ""; 
            System.Net.WebResponse resp = null;
            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(sURL);
                // For HTTP, GetResponse also throws on error status codes, so these count as Down.
                resp = req.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
                string results = sr.ReadToEnd();
                resp.Close();
                bFail = false;
                sReponse = results;
                 
            }
            catch (Exception th)
            {
                sReponse = th.Message.ToString();
                if (resp != null)
                {
                    resp.Close();
                }
            }
            tsResponseTime = DateTime.Now - dtStart;
            

            
        }
        #region "Timer Events"
        /// <summary>
        /// Main timer Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void stmUrlCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while the last pass still runs is skipped.
            if (!System.Threading.Monitor.TryEnter(oPassLock))
            {
                return;
            }
            try
            {
                MonitorCollection colMonitor = new MonitorCollection();
                colMonitor.GetMulti(new PredicateExpression(MonitorFields.Authorised == true));

                foreach (var Monitor in colMonitor)
                {
                    // Overwrites the shared result fields that the branches below read.
                    getURL(Monitor.Url);
                    if (bFail)
                    {
                        MonitorLogEntity log = new MonitorLogEntity();
                        log.CreatedOn = DateTime.Now;
                        log.Event = (int)LogEvents.Down;
                        log.EventText = sReponse;
                        log.ResponseTime = (int)tsResponseTime.TotalMilliseconds;
                        log.MonitorId = Monitor.MonitorId;
                        log.Save();
                        // FailCount counts consecutive failures, and mail goes out only while it
                        // is below 5. At count 4 a mail is sent and the count becomes 5, so later
                        // failures are only logged.
                        if (Monitor.FailCount<5)
                        {
                            EmailSubscribers(Monitor.MonitorId , Monitor.FailMessage);
                        }
                        Monitor.FailCount++;
                        Monitor.ModifiedOn = DateTime.Now;
                        // IsNew false makes Save update the existing monitor row instead of
                        // inserting one.
                        Monitor.IsNew = false;
                        Monitor.Save();
                    }
                    else
                    {
                        MonitorLogEntity log = new MonitorLogEntity();
                        log.CreatedOn = DateTime.Now;
                        log.Event = (int)LogEvents.Up;
                        log.EventText = "SUCCESS";
                        log.MonitorId = Monitor.MonitorId;
                        log.ResponseTime = (int)tsResponseTime.TotalMilliseconds;
                        log.Save();
                        // A success resets the count, saving only if it was nonzero, so the next
                        // failure alerts again.
                        if (Monitor.FailCount>0)
                        {
                            Monitor.FailCount = 0;
                            Monitor.ModifiedOn = DateTime.Now;
                            Monitor.IsNew = false;
                            Monitor.Save();
                        }

                        if (Monitor.CheckChange == true)
                        {
                            // The first check with no stored response just records it, so no
                            // change is reported that time.
                            if (Monitor.CurrentResponse==null)
                            {
                                Monitor.CurrentResponse = sReponse;
                            }

                            // Compared as exact strings, so any difference in the body counts as a
                            // change.
                            if (Monitor.CurrentResponse != sReponse)
                            {
                               
                                // Reuses the Up log entity; IsNew true makes each Save insert a
                                // new row, first the old value and then the new one, both keeping
                                // the Up row's ResponseTime.
                                log.CreatedOn = DateTime.Now;
                                log.Event = (int)LogEvents.OldValue;
                                log.EventText = Monitor.CurrentResponse;
                                log.MonitorId = Monitor.MonitorId;
                                log.IsNew = true;
                                log.Save();
                                log.CreatedOn = DateTime.Now;
                                log.Event = (int)LogEvents.NewValue;
                                log.EventText = sReponse;
                                log.MonitorId = Monitor.MonitorId;
                                log.IsNew = true;
                                log.Save();
                                // The new body becomes the baseline, so one change is reported
                                // once.
                                Monitor.CurrentResponse = sReponse;
                                EmailSubscribers(Monitor.MonitorId, Monitor.ChangeMessage);
                            }
                            
                            // Saved on every successful check, with or without a change.
                            Monitor.ModifiedOn = DateTime.Now;
                            Monitor.IsNew = false;
                            Monitor.Save();
                            
                        }
                      
                    }

                     
                    
                }
            }
            catch (Exception th)
            {
                // An exception, such as a database error, ends this pass for the remaining
                // monitors; the next tick starts again from the first.
                WriteLog(th.Message.ToString());
               
            }
            finally
            {
                // Released in finally so a failed pass does not block later ticks.
                System.Threading.Monitor.Exit(oPassLock);
            }
        }
        #endregion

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
        /// The timer is enabled at construction with a 60000 ms interval; ServiceName must match
        /// the one ProjectInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            this.stmUrlCheck = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.stmUrlCheck)).BeginInit();
            //
            // stmUrlCheck
            //
            this.stmUrlCheck.Enabled = true;
            this.stmUrlCheck.Interval = 60000D;
            this.stmUrlCheck.Elapsed += new System.Timers.ElapsedEventHandler(this.stmUrlCheck_Elapsed);
            //
            // Service1
            //
            this.ServiceName = "DalviNex";
            ((System.ComponentModel.ISupportInitialize)(this.stmUrlCheck)).EndInit();
        }
    }
}
