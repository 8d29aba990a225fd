using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UPData;
using Xunit;

namespace UPRequestHandlerAPI.Tests
{
    #region UPRequestHandlerTests
    /// <summary>
    /// Each job of UPRequestHandler, run as a concrete service runs it against the stand-ins.
    /// Under Mono each start or continue runs one tick; every service ends with a pause.
    /// </summary>
    [Collection("StandIns")]
    public class UPRequestHandlerTests
    {
        #region Variables
        /// <summary>
        /// A job of type 2, the tests' request that the service executes; test companies allow
        /// import requests.
        /// </summary>
        private const string ImportJob = "{\"type\":2,\"description\":\"Items\"}";
        private readonly StandIns m_StandIns;
        #endregion Variables

        public UPRequestHandlerTests(StandIns StandIns)
        {
            m_StandIns = StandIns;
        }

        #region Start
        [Fact]
        public void Start_ReadsSettingsLoadsCompaniesAndRunsBothTimers()
        {
            m_StandIns.Companies("START");
            // Seven-second ticks, a 30-second first delay and 2-minute checks, which the log lines
            // below must echo.
            TestService Service = new TestService("StartService", m_StandIns.Settings("StartService", 7, 30, 2));

            Service.Start();
            // Asks the running service for its report, which is written to a separate log under
            // the source StartService_interop.
            Service.Command((int)UPRequestHandler.K2ServiceCustomCommands.CheckWorking);
            Service.Pause();

            Assert.True(m_StandIns.Logged("StartService", "runs every 7 seconds, the first time after 30 seconds"));
            Assert.True(m_StandIns.Logged("StartService", "checked every 2 minutes"));
            // Single requires exactly one report, and the expected InstanceId is 8.
            EventLogEntry Report = m_StandIns.Entries("StartService_interop", "Resource Kit services").Single();
            Assert.Equal(EventLogEntryType.SuccessAudit, Report.EntryType);
            Assert.Equal(8, Report.InstanceId);
            Assert.Contains("The service timer runs next at", Report.Message);
            Assert.Contains("The notification-service check runs next at", Report.Message);
            Assert.Equal(1, Service.Stops);
        }

        [Fact]
        public void Start_SettingsBelowOneOrMissing_TakeTheDefaults()
        {
            // Zeros fall below one on all three settings.
            string SettingsFolder = m_StandIns.Settings("DefaultsService", 0, 0, 0);
            string SettingsFile = Path.Combine(SettingsFolder, "appsettings.json");
            // Also removes the NotifyHandler section, so that setting is missing rather than low.
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace(", \"NotifyHandler\": { \"checks\": 1 }", ""));
            TestService Service = new TestService("DefaultsService", SettingsFolder);
            // This folder is never created, so the service has no settings file at all.
            TestService Unset = new TestService("UnsetService", Path.Combine(m_StandIns.Folder, "UnsetService"));

            Service.Start();
            Service.Pause();
            Unset.Start();
            Unset.Pause();

            foreach (string Source in new[] { "DefaultsService", "UnsetService" })
            {
                // Both services must fall back to 10 and 60 seconds and 5 minutes.
                Assert.True(m_StandIns.Logged(Source, "runs every 10 seconds, the first time after 60 seconds"));
                Assert.True(m_StandIns.Logged(Source, "checked every 5 minutes"));
            }
        }
        #endregion Start

        #region Requests
        [Fact]
        public void Tick_SkipsDatabaseThatCannotOpen_HandlesDueRequestAndQueuesSuccessNotification()
        {
            m_StandIns.Companies("DOWN", "DUE");
            File.WriteAllText(m_StandIns.CompaniesFile, File.ReadAllText(m_StandIns.CompaniesFile).Replace(m_StandIns.Sql.Port + ";Database=DOWN", "1;Connect Timeout=2;Database=DOWN"));
            m_StandIns.Request("DUE", "DUE-1", ImportJob);
            // Due in two days, so this request must still be pending at the end.
            m_StandIns.Request("DUE", "LATER-1", ImportJob, DateTime.Now.AddDays(2));
            TestService Service = new TestService("DueService", m_StandIns.Settings("DueService"));
            Service.Answer = Request => new UPResponse { message = "Imported", records = 5, recordsOK = 5 };

            Service.Start();
            // The notification row appears only once DUE-1 has been handled, so it marks the end
            // of the tick.
            StandIns.WaitFor(() => m_StandIns.Query("DUE", "SELECT 1 FROM [UP_OnLine_Notify] WHERE [RequestGUID]=@p0", "DUE-1").Any());
            Service.Pause();

            // The database that could not open must leave an error entry and not stop the tick
            // from reaching DUE.
            Assert.Contains(m_StandIns.Entries("DueService"), e => e.EntryType == EventLogEntryType.Error && e.Message.StartsWith("TestService.GetFirst"));
            Assert.Equal("DUE", Service.Executed.Single().Item2.company);
            Assert.Equal(2, Service.Executed.Single().Item1.Job.type);
            object[] Row = m_StandIns.Query("DUE", "SELECT [ResponseDone],[ResponseMessage],[ResponseRecordCount] FROM [UP_OnLine_Requests] WHERE [RequestGUID]=@p0", "DUE-1").Single();
            // The row holds what Answer returned: done, message "Imported" and 5 records.
            Assert.Equal(new object[] { true, "Imported", 5 }, Row);
            // Type 3 is the notification the test expects after a success.
            Assert.Equal(3, m_StandIns.Query("DUE", "SELECT [NotifyType] FROM [UP_OnLine_Notify] WHERE [RequestGUID]=@p0", "DUE-1").Single()[0]);
            Assert.Equal(false, m_StandIns.Query("DUE", "SELECT [ResponseDone] FROM [UP_OnLine_Requests] WHERE [RequestGUID]=@p0", "LATER-1").Single()[0]);
        }

        [Fact]
        public void Tick_RequestNotAllowedOrWithoutJob_IsLoggedAndLeftPending()
        {
            m_StandIns.Companies("NOTALLOWED", "NOJOB");
            // Type 3 is not the allowed job, so this request must be logged as not handled.
            m_StandIns.Request("NOTALLOWED", "EXPORT-1", "{\"type\":3}");
            m_StandIns.Request("NOJOB", "NOJOB-1", null);
            TestService Service = new TestService("SkipService", m_StandIns.Settings("SkipService"));

            Service.Start();
            // The first tick reports the request that is not allowed; pause and continue give a
            // second tick for the request without a job.
            StandIns.WaitFor(() => m_StandIns.Logged("SkipService", UPTranslate.notHandledRequest()));
            Service.Pause();
            Service.Continue();
            StandIns.WaitFor(() => m_StandIns.Entries("SkipService").Any(e => e.EntryType == EventLogEntryType.Error && e.Message.Contains(UPTranslate.missJob())));
            Service.Pause();

            Assert.Empty(Service.Executed);
            // Neither request is executed, and both stay pending: 1 + 1 rows with ResponseDone
            // false.
            Assert.Equal(2, m_StandIns.Query("NOTALLOWED", "SELECT 1 FROM [UP_OnLine_Requests] WHERE [ResponseDone]=@p0", false).Count + m_StandIns.Query("NOJOB", "SELECT 1 FROM [UP_OnLine_Requests] WHERE [ResponseDone]=@p0", false).Count);
        }

        [Fact]
        public void Ticks_TakeTheCompanyAfterTheLastOne()
        {
            m_StandIns.Companies("ROUND1", "ROUND2");
            // ROUND1 holds two due requests, with R1-A the older, and ROUND2 holds one.
            m_StandIns.Request("ROUND1", "R1-A", ImportJob, DateTime.Now.AddDays(-3));
            m_StandIns.Request("ROUND1", "R1-B", ImportJob, DateTime.Now.AddDays(-2));
            m_StandIns.Request("ROUND2", "R2-A", ImportJob);
            TestService Service = new TestService("RoundService", m_StandIns.Settings("RoundService"));

            Service.Start();
            for (int Tick = 1; Tick <= 3; Tick++)
            {
                // Waiting for exactly Tick executions makes each tick handle a single request
                // before the next one starts.
                StandIns.WaitFor(() => Service.Executed.Count == Tick);
                Service.Pause();
                if (Tick < 3)
                {
                    Service.Continue();
                }
            }

            // Ticks alternate companies, and ROUND1's older request goes first: R1-A, then R2-A,
            // then R1-B.
            Assert.Equal(new[] { "R1-A", "R2-A", "R1-B" }, Service.Executed.Select(e => e.Item1.guid));
        }

        [Fact]
        public void FailedRequest_QueuesFailureNotificationAndDisablesTheTaskOfItsGuid()
        {
            m_StandIns.Companies("FAIL");
            m_StandIns.Task("FAIL", "DAILY", DateTime.Now.AddDays(30));
            // The GUID carries task DAILY and step 3, and OnFail names the same task with step -2,
            // with which the test expects the task to be disabled.
            m_StandIns.Request("FAIL", "§DAILY§3", "{\"type\":2,\"OnFail\":{\"task\":\"DAILY\",\"step\":-2,\"to\":\"ops@b.c\"}}");
            TestService Service = new TestService("FailService", m_StandIns.Settings("FailService"));
            // One of the two records fails, so the response counts as failed.
            Service.Answer = Request => new UPResponse { records = 2, recordsOK = 1, recordsKO = 1 };

            Service.Start();
            StandIns.WaitFor(() => m_StandIns.Logged("FailService", "Task DAILY was disabled after step 3"));
            Service.Pause();

            Assert.True(Service.Executed.Single().Item1.Response.failed);
            // Type 4 with the task, the step taken from the GUID, and the address given in OnFail.
            Assert.Equal(new object[] { 4, "DAILY", 3, "ops@b.c" }, m_StandIns.Query("FAIL", "SELECT [NotifyType],[Task],[TaskStep],[EMailTo] FROM [UP_OnLine_Notify]").Single());
            // The task is disabled and its NextRun is set to the fixed value shown.
            Assert.Equal(new object[] { true, new DateTime(1799, 12, 31) }, m_StandIns.Query("FAIL", "SELECT [IsDisabled],[NextRun] FROM [UP_Tasks] WHERE [Code]=@p0", "DAILY").Single());
        }

        [Fact]
        public void FollowUps_NextStepOtherTaskStepAndEnd()
        {
            m_StandIns.Companies("FOLLOW");
            // RunAt values three, two and one day back make the ticks take these three requests in
            // this order.
            m_StandIns.Request("FOLLOW", "§WEEKLY§2", "{\"type\":2,\"OnSuccess\":{\"task\":\"WEEKLY\",\"step\":0}}", DateTime.Now.AddDays(-3));
            m_StandIns.Request("FOLLOW", "PLAIN-1", "{\"type\":2,\"OnSuccess\":{\"task\":\"OTHER\",\"step\":5}}", DateTime.Now.AddDays(-2));
            m_StandIns.Request("FOLLOW", "§LAST§1", "{\"type\":2,\"OnSuccess\":{\"task\":\"LAST\",\"step\":-1}}", DateTime.Now.AddDays(-1));
            TestService Service = new TestService("FollowService", m_StandIns.Settings("FollowService"));

            Service.Start();
            // Step 0 after "§WEEKLY§2" must post WEEKLY with prevstep 2 and no nextstep.
            StandIns.WaitFor(() => m_StandIns.OnLine.Tasks.Any(t => t.task == "WEEKLY"));
            Service.Pause();
            Service.Continue();
            // PLAIN-1 carries no task in its GUID, so OTHER is posted with no prevstep and
            // nextstep 5.
            StandIns.WaitFor(() => m_StandIns.OnLine.Tasks.Any(t => t.task == "OTHER"));
            Service.Pause();
            Service.Continue();
            // Step -1 ends LAST after step 1 from its GUID, and no task is posted.
            StandIns.WaitFor(() => m_StandIns.Logged("FollowService", "Task LAST ended after step 1"));
            Service.Pause();

            UPRunTask Weekly = m_StandIns.OnLine.Tasks.Single(t => t.task == "WEEKLY");
            // runat must be whole seconds: its ticks modulo one second are 0.
            Assert.Equal(new object[] { "FOLLOW", "tester", 2, null, 0L }, new object[] { Weekly.company, Weekly.user, Weekly.prevstep, Weekly.nextstep, Weekly.runat.Ticks % TimeSpan.TicksPerSecond });
            UPRunTask Other = m_StandIns.OnLine.Tasks.Single(t => t.task == "OTHER");
            Assert.Equal(new int?[] { null, 5 }, new[] { Other.prevstep, Other.nextstep });
            Assert.DoesNotContain(m_StandIns.OnLine.Tasks, t => t.task == "LAST");
        }
        #endregion Requests

        #region Tasks
        [Fact]
        public void Tick_StartsDueTask_DecryptedWithRunAtFromNextRun()
        {
            m_StandIns.Companies("TASKS");
            // A NextRun with 123 milliseconds, which the posted runat must not keep.
            m_StandIns.Task("TASKS", "NIGHTLY", new DateTime(2026, 1, 2, 3, 4, 5, 123));
            TestService Service = new TestService("TaskService", m_StandIns.Settings("TaskService"));

            Service.Start();
            StandIns.WaitFor(() => m_StandIns.OnLine.Tasks.Any(t => t.task == "NIGHTLY"));
            Service.Pause();

            UPRunTask Task = m_StandIns.OnLine.Tasks.Single(t => t.task == "NIGHTLY");
            // runat is the same NextRun cut to whole seconds, and updaterun is set.
            Assert.Equal(new object[] { "TASKS", "tester", "Test task NIGHTLY", new DateTime(2026, 1, 2, 3, 4, 5), true }, new object[] { Task.company, Task.user, Task.description, Task.runat, Task.updaterun });
        }

        [Fact]
        public void TaskStartAnsweredFalse_IsLoggedOnTheRequest()
        {
            m_StandIns.Companies("REFUSED");
            m_StandIns.Request("REFUSED", "REFUSED-1", "{\"type\":2,\"OnSuccess\":{\"task\":\"OTHER\",\"step\":4}}");
            TestService Service = new TestService("RefusedService", m_StandIns.Settings("RefusedService"));
            Service.Answer = Request =>
            {
                // Empties the company list while the request runs, so the test expects the on-line
                // server to answer false when the follow-up step is started.
                m_StandIns.Companies();
                return new UPResponse { message = "Done" };
            };

            Service.Start();
            StandIns.WaitFor(() => m_StandIns.Logged("RefusedService", "Step 4 of task OTHER could not be started"));
            Service.Pause();

            // The refusal is written into the request's ResponseMessage as well as the log.
            Assert.Contains("Step 4 of task OTHER could not be started", (string)m_StandIns.Query("REFUSED", "SELECT [ResponseMessage] FROM [UP_OnLine_Requests]").Single()[0]);
        }
        #endregion Tasks

        #region Pause and continue
        [Fact]
        public void PauseStopsTimers_ContinueReloadsCompaniesWithNewToken()
        {
            m_StandIns.Companies("PAUSE1");
            TestService Service = new TestService("PauseService", m_StandIns.Settings("PauseService"));

            Service.Start();
            StandIns.WaitFor(() => m_StandIns.Logged("PauseService", "Service timer tick."));
            Service.Pause();
            // A check made while paused must report no next run of either timer.
            Service.Command((int)UPRequestHandler.K2ServiceCustomCommands.CheckWorking);
            // The new token and the added company are picked up only when the service continues.
            m_StandIns.Token.Token = Guid.NewGuid().ToString("N");
            m_StandIns.Companies("PAUSE1", "PAUSE2");
            m_StandIns.Request("PAUSE2", "PAUSE2-1", ImportJob);
            Service.Continue();
            StandIns.WaitFor(() => Service.Executed.Any());
            Service.Pause();

            Assert.DoesNotContain("runs next at", m_StandIns.Entries("PauseService_interop", "Resource Kit services").Single().Message);
            // PAUSE1 has no requests, so the single execution must come from the newly loaded
            // PAUSE2.
            Assert.Equal("PAUSE2", Service.Executed.Single().Item2.company);
        }

        [Fact]
        public void TokenServerUnreachable_NoCompanyLoaded_NoTaskPosted()
        {
            m_StandIns.Companies("NOTOKEN");
            m_StandIns.Task("NOTOKEN", "UNREACHED", DateTime.Now.AddDays(-1));
            // Port 1 on loopback is given as the token server, so the token refresh fails.
            TestService Service = new TestService("NoTokenService", m_StandIns.Settings("NoTokenService", TokenUrl: "http://127.0.0.1:1/"));

            Service.Start();
            Service.Command((int)UPRequestHandler.K2ServiceCustomCommands.CheckWorking);
            StandIns.WaitFor(() => m_StandIns.Logged("NoTokenService", "Service timer tick."));
            // Gives the tick a second after its log entry, so the absence of UNREACHED is checked
            // after it had time to be posted.
            System.Threading.Thread.Sleep(1000);
            Service.Pause();

            // The failed refresh must be logged as an error from K2Token.Refresh.
            Assert.Contains(m_StandIns.Entries("NoTokenService"), e => e.EntryType == EventLogEntryType.Error && e.Message.StartsWith("K2Token.Refresh"));
            // Without a token, the report must not show the notification-service check as
            // scheduled.
            Assert.DoesNotContain("notification-service check runs next", m_StandIns.Entries("NoTokenService_interop", "Resource Kit services").Single().Message);
            Assert.DoesNotContain(m_StandIns.OnLine.Tasks, t => t.task == "UNREACHED");
        }
        #endregion Pause and continue
    }
    #endregion UPRequestHandlerTests
}
