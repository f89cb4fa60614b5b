/*
 * Runs the monitoring service's timer handler against a real database, a local web site and a
 * local SMTP receiver. LocalServers starts both listeners once for the test class and records each
 * request path and received mail. Before every test, the MonitorCheckTests constructor clears
 * those records, deletes the log file and truncates the tables. Each test seeds monitors with raw
 * SQL and runs one or more passes by reflection. It then checks the MonitorLog rows, the Monitor
 * columns, the requests and the mails.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using Xunit;

namespace DalviNex.Tests
{
    /// <summary>
    /// A web site on localhost that serves Pages (any other path answers 500) and an SMTP receiver
    /// on the port of the tests' mailSettings that keeps each mail and refuses RefusedAddress.
    /// </summary>
    public class LocalServers : IDisposable
    {
        /// <summary>
        /// AddMonitor builds every monitor's Url from this prefix, so all fetches reach this
        /// listener.
        /// </summary>
        public const string Site = "http://localhost:8931/";
        /// <summary>
        /// A RCPT line containing this address gets 550, so a test can mix a refused recipient with
        /// an accepted one.
        /// </summary>
        public const string RefusedAddress = "refused@localhost";
        /// <summary>
        /// Keyed by absolute path, such as "/up". Tests fill it only between passes, so it is not
        /// locked.
        /// </summary>
        public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
        /// <summary>
        /// Requests and Mails are appended to by the background threads, hence the locks around the
        /// writes.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly List<string> Mails = new List<string>();
        private readonly HttpListener http = new HttpListener();
        /// <summary>
        /// The port comes from the same mailSettings section that configures outgoing mail, so sent
        /// mail arrives here.
        /// </summary>
        private readonly TcpListener smtp = new TcpListener(IPAddress.Loopback,
            ((SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp")).Network.Port);

        /// <summary>
        /// Both listeners start before the threads, so a connection made right after construction
        /// is queued, not refused.
        /// </summary>
        public LocalServers()
        {
            http.Prefixes.Add(Site);
            http.Start();
            smtp.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(ServeSmtp) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves one request at a time. The background flag keeps this endless loop from holding
        /// the process open.
        /// </summary>
        private void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                string path = context.Request.Url.AbsolutePath, body;
                lock (Requests)
                {
                    Requests.Add(path);
                }
                // An unknown path answers 500 with an empty body. The tests match "(500) Internal
                // Server Error" in the logged failure.
                if (!Pages.TryGetValue(path, out body))
                {
                    context.Response.StatusCode = 500;
                    body = "";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private void ServeSmtp()
        {
            while (true)
            {
                // One client per session. Disposing it closes the connection after QUIT or the end
                // of the stream.
                using (TcpClient client = smtp.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    // AutoFlush sends each reply at once, since the client waits for it before the
                    // next command. NewLine gives SMTP's CRLF.
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost");
                    string to = null, line;
                    while ((line = reader.ReadLine()) != null && line != "QUIT")
                    {
                        // The last RCPT line is kept and heads the stored mail, e.g. "RCPT
                        // TO:<down@localhost>", which the tests search for.
                        if (line.StartsWith("RCPT"))
                        {
                            to = line;
                            writer.WriteLine(line.Contains(RefusedAddress) ? "550 No such user" : "250 OK");
                        }
                        else if (line == "DATA")
                        {
                            writer.WriteLine("354 End with .");
                            // A stored mail is that recipient line, then the headers and body
                            // lines as sent.
                            StringBuilder mail = new StringBuilder(to).AppendLine();
                            while ((line = reader.ReadLine()) != ".")
                            {
                                mail.AppendLine(line);
                            }
                            lock (Mails)
                            {
                                Mails.Add(mail.ToString());
                            }
                            writer.WriteLine("250 OK");
                        }
                        else
                        {
                            // Every other command, such as EHLO or MAIL FROM, is accepted.
                            writer.WriteLine("250 OK");
                        }
                    }
                    writer.WriteLine("221 Bye");
                }
            }
        }

        public void Dispose()
        {
            http.Close();
            smtp.Stop();
        }
    }

    /// <summary>
    /// Passes of Service1's timer handler against the test database, the site and the receiver.
    /// </summary>
    public class MonitorCheckTests : IClassFixture<LocalServers>
    {
        private readonly LocalServers servers;
        /// <summary>
        /// The timer is stopped, so checks run only when a test calls Pass.
        /// </summary>
        private readonly Service1 service = ServiceTests.StopTimer(new Service1());
        private readonly string logfile = ConfigurationManager.AppSettings["logfile"];

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with no pages, requests,
        /// mails, log file or rows. RESTART IDENTITY makes the first monitor MonitorId 1.
        /// </summary>
        public MonitorCheckTests(LocalServers servers)
        {
            this.servers = servers;
            servers.Pages.Clear();
            servers.Requests.Clear();
            servers.Mails.Clear();
            File.Delete(logfile);
            Sql("TRUNCATE MonitorLog, Subscriber, Monitor RESTART IDENTITY");
        }

        private static object Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.AppSettings["Main.ConnectionString"]))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        private static int AddMonitor(string path, bool authorised, bool checkChange, params string[] subscribers)
        {
            int id = (int)Sql("INSERT INTO Monitor (Url, Authorised, FailMessage, ChangeMessage, CheckChange) VALUES (@p0, @p1, @p2, @p3, @p4) RETURNING MonitorId",
                LocalServers.Site + path, authorised, path + " is down", path + " has changed", checkChange);
            foreach (string address in subscribers)
            {
                Sql("INSERT INTO Subscriber (MonitorId, EmailAddress) VALUES (@p0, @p1)", id, address);
            }
            return id;
        }

        /// <summary>
        /// The monitor's log rows in order, each as Event:EventText, or DBNull when it has none.
        /// </summary>
        private static object Events(int monitorId)
        {
            // Event is the LogEvents ordinal (Up 0, Down 1, OldValue 2, NewValue 3), so a success
            // then a failure gives "0:SUCCESS|1:...". With no rows, string_agg gives NULL.
            return Sql("SELECT string_agg(Event || ':' || EventText, '|' ORDER BY MonitorLogId) FROM MonitorLog WHERE MonitorId = @p0", monitorId);
        }

        private static object Column(string column, int monitorId)
        {
            return Sql("SELECT " + column + " FROM Monitor WHERE MonitorId = @p0", monitorId);
        }

        private void Pass()
        {
            // A null sender and null event args run one whole pass synchronously on the calling
            // thread.
            ServiceTests.Call(service, "stmUrlCheck_Elapsed", null, null);
        }

        [Fact]
        public void PassLogsUpAndDownAndMailsTheFailure()
        {
            servers.Pages["/up"] = "fine";
            int up = AddMonitor("up", true, false, "up@localhost");
            // Starting at 2, a result of 0 afterwards shows that a success resets the count.
            Sql("UPDATE Monitor SET FailCount = 2 WHERE MonitorId = @p0", up);
            int down = AddMonitor("down", true, false, "down@localhost");
            int hidden = AddMonitor("hidden", false, false, "hidden@localhost");

            Pass();

            Assert.Equal("0:SUCCESS", Events(up));
            Assert.Equal(0, Column("FailCount", up));
            Assert.NotEqual(DBNull.Value, Column("ModifiedOn", up));
            Assert.Matches(@"^1:.*\(500\) Internal Server Error", (string)Events(down));
            Assert.Equal(1, Column("FailCount", down));
            // count(*) is bigint, so the scalar is a long.
            Assert.Equal(0L, Sql("SELECT count(*) FROM MonitorLog WHERE ResponseTime IS NULL"));
            Assert.Equal(DBNull.Value, Events(hidden));
            Assert.DoesNotContain("/hidden", servers.Requests);
            // Single: only the failing monitor's subscriber is mailed. The up monitor succeeded
            // and the hidden one was never fetched.
            string mail = servers.Mails.Single();
            Assert.Contains("<down@localhost>", mail);
            Assert.Contains("From: dalvinex@localhost", mail);
            Assert.Contains("Subject: DalviNex alert", mail);
            Assert.Contains("down is down", mail);
        }

        [Fact]
        public void FailureMailsStopAfterFiveAndSuccessResetsFailCount()
        {
            // "/flaky" is not in Pages, so every pass fails. The refused address is listed before
            // the accepted one.
            int flaky = AddMonitor("flaky", true, false, LocalServers.RefusedAddress, "flaky@localhost");

            for (int i = 0; i < 6; i++)
            {
                Pass();
            }

            Assert.Equal(6, Column("FailCount", flaky));
            Assert.Equal(5, servers.Mails.Count(m => m.Contains("<flaky@localhost>") && m.Contains("flaky is down")));
            // Six failing passes leave five non-blank lines in the log file.
            Assert.Equal(5, File.ReadAllLines(logfile).Count(l => l.Trim().Length > 0));

            servers.Pages["/flaky"] = "back";
            Pass();

            Assert.Equal(0, Column("FailCount", flaky));
            // EndsWith, because the six failures come first in the log.
            Assert.EndsWith("|0:SUCCESS", (string)Events(flaky));
        }

        [Fact]
        public void OverlappingTicksKeepEachMonitorsOwnResult()
        {
            servers.Pages["/same"] = "same";
            // With constant content, a monitor that checks for changes should log only successes.
            int same = AddMonitor("same", true, true);
            int gone = AddMonitor("gone", true, false);

            // A pass that outlasts the interval: the timer's next tick runs on another thread.
            ThreadStart passes = () =>
            {
                for (int i = 0; i < 20; i++)
                {
                    Pass();
                }
            };
            // Both threads run 20 passes at once on the same service instance.
            Thread other = new Thread(passes);
            other.Start();
            passes();
            other.Join();

            Assert.Matches(@"^0:SUCCESS(\|0:SUCCESS)*$", (string)Events(same));
            // One or more failures, each with (500), joined by "|". No success or change event may
            // land on this monitor.
            Assert.Matches(@"^(1:[^|]*\(500\)[^|]*\|?)+$", (string)Events(gone));
        }

        [Fact]
        public void ChangedContentIsLoggedOldThenNewAndMailed()
        {
            servers.Pages["/page"] = "one";
            int page = AddMonitor("page", true, true, "page@localhost");

            Pass();

            // A first pass stores the content as CurrentResponse without logging or mailing a
            // change.
            Assert.Equal("0:SUCCESS", Events(page));
            Assert.Equal("one", Column("CurrentResponse", page));
            Assert.Empty(servers.Mails);

            servers.Pages["/page"] = "two";
            Pass();

            // The second pass logs its success, then the old value, then the new one.
            Assert.Equal("0:SUCCESS|0:SUCCESS|2:one|3:two", Events(page));
            Assert.Equal("two", Column("CurrentResponse", page));
            Assert.Contains("page has changed", servers.Mails.Single());
        }
    }
}
