using Microsoft.Data.SqlClient;
using Stubs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UPRequestHandlerAPI.Tests
{
    #region StandIns
    /// <summary>
    /// The stand-ins of stubs/ hosted in the test process, with the event log in a folder of the
    /// tests' own.
    /// </summary>
    public class StandIns : IDisposable
    {
        #region Variables
        /// <summary>
        /// A new GUID for each instance keeps this folder apart from any other run, and Dispose
        /// deletes it with everything in it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "UPRequestHandlerTests-" + Guid.NewGuid().ToString("N"));
        public readonly TokenServer Token;
        public readonly OnLineServer OnLine;
        public readonly TdsServer Sql;
        public readonly string TokenUrl;
        public readonly string OnLineUrl;
        public string CompaniesFile { get { return Path.Combine(this.Folder, "companies.json"); } }
        #endregion Variables

        #region Constructor
        public StandIns()
        {
            Directory.CreateDirectory(this.Folder);
            // Mono's local event log keeps its entries as files under this folder, so Entries
            // reads only what the services wrote here; it is set before any service is created.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(this.Folder, "eventlog"));
            // An empty company list until a test calls Companies; the on-line server is given this
            // same path.
            File.WriteAllText(this.CompaniesFile, "[]");

            // Each HTTP server gets its own port from FreePort, and the trailing slash ends the
            // base URL.
            this.TokenUrl = "http://127.0.0.1:" + FreePort() + "/";
            this.OnLineUrl = "http://127.0.0.1:" + FreePort() + "/";
            this.Token = new TokenServer(this.TokenUrl);
            this.OnLine = new OnLineServer(this.OnLineUrl, this.Token, this.CompaniesFile);
            // Port 0 lets the TDS server take a port of its own, which Connection reads back from
            // Sql.Port; the engine keeps its data under the folder and gets the UP_OnLine.sql
            // script from the test assembly's directory.
            this.Sql = new TdsServer(0, new SqlEngine(Path.Combine(this.Folder, "data"), new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UP_OnLine.sql") }));
        }

        /// <summary>
        /// Binding port 0 makes the system pick a free loopback port, and the listener is stopped
        /// at once so a server can bind that port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }
        #endregion Constructor

        #region Settings and companies
        /// <summary>
        /// A settings folder of the test's own; the token server at TokenUrl unless told.
        /// </summary>
        public string Settings(string Name, int ServiceSeconds = 1, int FirstServiceSeconds = 1, int CheckMinutes = 1, string TokenUrl = null)
        {
            // Name is both the folder and, in the tests, the service name, so tests with different
            // names never share settings.
            string SettingsFolder = Path.Combine(this.Folder, Name);
            Directory.CreateDirectory(SettingsFolder);
            // Example: Settings("X", 7, 30, 2) writes serviceseconds 7, firstserviceseconds 30 and
            // checkminutes 2. Timeouts of 1 keep calls to a server that does not answer short, and
            // TokenUrl replaces only the K2_Server url.
            File.WriteAllText(Path.Combine(SettingsFolder, "appsettings.json"),
                "{ \"K2_Server\": { \"url\": \"" + (TokenUrl ?? this.TokenUrl) + "\", \"timeout\": 1 }, \"UP_OnLine\": { \"url\": \"" + this.OnLineUrl + "\", \"timeout\": 1 }, " +
                "\"email\": { \"host\": \"127.0.0.1\", \"port\": 25, \"from\": \"a@b.c\", \"to\": \"d@e.f\" }, " +
                "\"RequestHandler\": { \"serviceseconds\": " + ServiceSeconds + ", \"firstserviceseconds\": " + FirstServiceSeconds + ", \"checkminutes\": " + CheckMinutes + " }, \"NotifyHandler\": { \"checks\": 1 } }");
            return SettingsFolder;
        }

        /// <summary>
        /// The on-line service's companies: each allows import requests and notifies both ways.
        /// </summary>
        public void Companies(params string[] Names)
        {
            // Rewrites the whole list, so earlier companies drop out; called with no names it
            // writes [] and the on-line server knows no company.
            File.WriteAllText(this.CompaniesFile, "[" + string.Join(",", Names.Select(n => "{ \"company\": \"" + n + "\", \"connection\": \"" + this.Connection(n) + "\", \"ImportRequest\": true, \"NotifySuccess\": true, \"NotifyFailure\": true }")) + "]");
        }

        public string Connection(string Company)
        {
            // The database is named after the company, so each company has its own database on the
            // one TDS server.
            return "Server=127.0.0.1," + this.Sql.Port + ";Database=" + Company + ";User ID=sa;Password=stand-in;Encrypt=False";
        }
        #endregion Settings and companies

        #region Company databases
        /// <summary>
        /// Runs Sql on the company database with Values as @p0, @p1...
        /// </summary>
        public List<object[]> Query(string Company, string Sql, params object[] Values)
        {
            List<object[]> Rows = new List<object[]>();

            using (SqlConnection Connection = new SqlConnection(this.Connection(Company)))
            using (SqlCommand Command = new SqlCommand(Sql, Connection))
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    // A null becomes DBNull.Value, because a parameter whose value is null is not
                    // sent; Values[i] binds to @p{i}, e.g. Values[0] to @p0.
                    Command.Parameters.AddWithValue("@p" + i, Values[i] ?? DBNull.Value);
                }

                Connection.Open();
                // INSERT statements also come through here and return an empty list.
                using (SqlDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        object[] Row = new object[Reader.FieldCount];
                        // Fills the array in column order, so callers index results by their
                        // SELECT list.
                        Reader.GetValues(Row);
                        Rows.Add(Row);
                    }
                }
            }

            return Rows;
        }

        /// <summary>
        /// A pending request due at RunAt (a day ago unless told), with Job as its JSON.
        /// </summary>
        public void Request(string Company, string Guid, string Job, DateTime? RunAt = null)
        {
            // Now is read once, so RequestDate and the default RunAt come from the same instant.
            // RequestDate drops everything below a second, e.g. 10:15:30.742 becomes 10:15:30, and
            // RunAt defaults to one day earlier, so the request is already due.
            DateTime Now = DateTime.Now;
            this.Query(Company, "INSERT INTO [UP_OnLine_Requests] ([RequestGUID],[RequestDate],[RequestUser],[RequestDescription],[RequestJob],[RunAtDate],[RunOnIdleTime],[ResponseDone]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                Guid, Now.AddTicks(-(Now.Ticks % TimeSpan.TicksPerSecond)), "tester", "Test request " + Guid, Job, RunAt ?? Now.AddDays(-1), false, false);
        }

        public void Task(string Company, string Code, DateTime NextRun)
        {
            // Inserts an enabled task under Code, due at NextRun, with "tester" as its user.
            this.Query(Company, "INSERT INTO [UP_Tasks] ([Code],[Description],[User],[NextRun],[IsDisabled]) VALUES (@p0,@p1,@p2,@p3,@p4)", Code, "Test task " + Code, "tester", NextRun, false);
        }
        #endregion Company databases

        #region Event log
        /// <summary>
        /// The messages of Source in the event log LogName. Mono reads an entry that the service
        /// is still writing as an empty file and throws, so the log is read again.
        /// </summary>
        public List<EventLogEntry> Entries(string Source, string LogName = "SpeedUP On-Line services")
        {
            // Attempts 1 to 4 that throw sleep 100 ms and try again; the filter lets the fifth
            // failure propagate, so the loop ends only by a return or a throw.
            for (int Attempt = 1; ; Attempt++)
            {
                try
                {
                    return new EventLog(LogName).Entries.Cast<EventLogEntry>().Where(e => e.Source == Source).ToList();
                }
                catch (Exception) when (Attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public bool Logged(string Source, string Text)
        {
            // A substring match on any entry of Source in the default log.
            return this.Entries(Source).Any(e => e.Message.Contains(Text));
        }

        /// <summary>
        /// Waits up to 20 seconds for Condition.
        /// </summary>
        public static void WaitFor(Func<bool> Condition)
        {
            // 200 polls 100 ms apart make the 20 seconds.
            for (int i = 0; (i < 200) && !Condition(); i++)
            {
                Thread.Sleep(100);
            }

            // Checks the condition once more, so the test fails if it is still false after the
            // last poll.
            Assert.True(Condition());
        }
        #endregion Event log

        public void Dispose()
        {
            // The servers are disposed before the folder is deleted recursively.
            this.Token.Dispose();
            this.OnLine.Dispose();
            this.Sql.Dispose();
            Directory.Delete(this.Folder, true);
        }
    }
    #endregion StandIns

    /// <summary>
    /// xUnit creates one StandIns for every class marked Collection("StandIns") and disposes it
    /// after them; with parallelization turned off for the assembly, their tests run one at a time.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
