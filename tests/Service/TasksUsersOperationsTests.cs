/*
 * Calls the REST operations of SjmResources directly, the way the web host dispatches them,
 * against the stub DAO classes, whose data lives in the shared StubDataSource.Instance. Tests
 * therefore create instances under GUID-based names and filter by them, so rows from other tests
 * don't change their counts. Entries a test pushes straight into StubDataSource lists, and
 * settings it switches, are removed or restored in finally blocks. Failures are checked by
 * exception type, and for ResourceException also by the HTTP status it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Xunit;
using TaskStatus = Melretro.SQLEnterpriseJobManager.Core.Domain.TaskStatus;
using TaskTriggerType = Microsoft.Win32.TaskScheduler.TaskTriggerType;
using DaysOfTheWeek = Microsoft.Win32.TaskScheduler.DaysOfTheWeek;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The REST operations on Windows tasks, users and roles, alert subscriptions, e-mail settings,
    /// user preferences, the audit log and the dashboard widgets, called as the host calls them, on
    /// the in-memory DAO layer.
    /// </summary>
    public class TasksUsersOperationsTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// SjmResources; the stub data behind it is still shared.
        /// </summary>
        private readonly SjmResources _resources = new SjmResources();
        /// <summary>
        /// The application id as the path segment the role and user operations take.
        /// </summary>
        private readonly string _applicationId = ConfigurationFacade.Instance.ApplicationId.ToString();

        /// <summary>An instance of its own, whose Windows tasks are monitored.</summary>
        private static string AddTaskMonitoredInstance()
        {
            // The GUID keeps the name unique, so a ServerName Like filter on it matches only this
            // test's tasks. MonitoredTask must be true for CreateTask to accept tasks on the
            // instance, as the unmonitored case below shows.
            string name = "TASKHOST-" + Guid.NewGuid().ToString("N");
            new InstanceDAOStub().AddInstance(new Instance { Name = name, MonitoredTask = true, Managed = true, ScheduledSeconds = 3600 });
            return name;
        }

        private static WindowsTask NewTask(string instanceName, string name)
        {
            // serverName is set to the instance name because the ServerName filters in the tests
            // below match on it.
            return new WindowsTask { instanceName = instanceName, serverName = instanceName, name = name, path = @"\Maintenance\" };
        }

        private static TaskAction Action(string key, string value)
        {
            // A TaskAction carries a one-entry dictionary, such as execute=true or enable=true.
            return new TaskAction { Action = new Dictionary<string, string> { { key, value } } };
        }

        private static HttpStatusCode StatusOf(Action operation)
        {
            // Assert.Throws requires exactly ResourceException, not a subclass. The StatusCode it
            // returns lets tests compare the HTTP status the operation maps to.
            return Assert.Throws<ResourceException>(operation).StatusCode;
        }

        [Fact]
        public void WindowsTasks_AreCreatedRunDisabledAndDeleted()
        {
            string server = AddTaskMonitoredInstance();
            WindowsTask backup = NewTask(server, "Backup"), cleanup = NewTask(server, "Cleanup");

            // CreateTask fills in the id of the object passed to it; the calls below use that id.
            Assert.True(_resources.CreateTask(backup).Success);
            Assert.True(_resources.CreateTask(cleanup).Success);
            Assert.NotEqual(backup.id, cleanup.id);

            // Executing sets the stored status to Running, read back through GetTaskById with only
            // the id set.
            _resources.ExecuteTask(backup.id.ToString(), Action("execute", "true"));
            Assert.Equal(TaskStatus.Running, _resources.GetTaskById(new WindowsTask { id = backup.id }).status);

            // Both tasks are disabled and then only cleanup is re-enabled, so the refresh must
            // show Disabled for one and Ready for the other.
            _resources.BulkDisableTasks(new List<WindowsTask> { backup, cleanup });
            _resources.EnableOrDisableTask(cleanup.id.ToString(), Action("enable", "true"));
            IList<WindowsTask> stored = _resources.BulkRefreshTasks(new List<WindowsTask> { backup, cleanup });
            Assert.Equal(TaskStatus.Disabled, stored.Single(t => t.id == backup.id).status);
            Assert.Equal(TaskStatus.Ready, stored.Single(t => t.id == cleanup.id).status);

            _resources.DeleteTask(backup.id.ToString());
            // After the delete, the bulk refresh leaves the deleted task out instead of failing,
            // so only cleanup's id comes back.
            Assert.Equal(new[] { cleanup.id }, _resources.BulkRefreshTasks(new List<WindowsTask> { backup, cleanup }).Select(t => t.id));

            // A second task of the same name, an instance that doesn't monitor tasks, an id that isn't one.
            Assert.Throws<ServiceException>(() => _resources.CreateTask(NewTask(server, "Cleanup")));
            // The instance name exists nowhere in the stub data, so the task is refused as
            // unmonitored.
            Assert.Throws<ServiceException>(() => _resources.CreateTask(NewTask("UNMONITORED-" + Guid.NewGuid(), "Backup")));
            // A task id that doesn't parse as a number is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, StatusOf(() => _resources.ExecuteTask("first", Action("execute", "true"))));
        }

        private static FilterProperty Filter(string property, FilterOperator filterOperator, string value)
        {
            // The key and the display text of the single value are both the given text.
            return new FilterProperty(property, filterOperator) { Values = { new FilterTuple(value, value) } };
        }

        [Fact]
        public void WindowsTasks_AreFilteredSortedSummedUpAndScheduled()
        {
            string server = AddTaskMonitoredInstance();
            // The start is a Monday at 09:00, which the expected runs below rely on.
            var start = new DateTime(2031, 3, 3, 9, 0, 0);
            WindowsTask daily = NewTask(server, "Daily"), off = NewTask(server, "Off");
            // Only daily is enabled; off keeps the default, so it counts as disabled. Off also has
            // lastRunOutcome "1", and the summary then counts one more failed task.
            daily.enabled = true;
            daily.triggers.Add(new TaskTriggers { id = 1, triggerType = TaskTriggerType.Daily, taskRecurDays = 2, taskStartDateTime = start, enabled = true });
            daily.triggers.Add(new TaskTriggers { id = 2, triggerType = TaskTriggerType.Weekly, taskDaysOfWeek = DaysOfTheWeek.Tuesday | DaysOfTheWeek.Thursday, taskStartDateTime = start, enabled = true });
            off.triggers.Add(new TaskTriggers { id = 1, triggerType = TaskTriggerType.Daily, taskStartDateTime = start, enabled = true });
            off.lastRunOutcome = "1";
            // The summary is taken before the tasks are created, so the deltas checked below don't
            // depend on what is already in the stub data.
            TaskSummary before = _resources.GetTaskSummary();
            _resources.CreateTask(daily);
            _resources.CreateTask(off);
            _resources.ExecuteTask(daily.id.ToString(), Action("execute", "true"));
            var history = new TaskHistory { TaskId = daily.id, DateTime = start.AddHours(-1) };
            // The history row goes straight into the stub list and is removed in finally, so other
            // tests never see it.
            StubDataSource.Instance.TaskHistories.Add(history);
            try
            {
                TaskSummary after = _resources.GetTaskSummary();
                Assert.Equal(new[] { 1, 1 }, new[] { after.DisabledTask - before.DisabledTask, after.Failed - before.Failed });

                // The filters offered, by the names they are offered under; sorted by name.
                Func<FilterProperty, IEnumerable<string>> names = filter => _resources.GetFilteredTasks("0", "10", "-name", new List<FilterProperty> { Filter("ServerName", FilterOperator.Like, server), filter }).Page.Select(t => t.name);
                // A Like filter with an empty value matches every task name.
                Assert.Equal(new[] { "Off", "Daily" }, names(Filter("TaskName", FilterOperator.Like, "")));
                Assert.Equal(new[] { "Daily" }, names(Filter("TaskName", FilterOperator.Like, "Dai")));
                Assert.Equal(new[] { "Daily" }, names(Filter("Enabled", FilterOperator.Equals, "1")));
                // Off was never executed, so its status is still Created.
                Assert.Equal(new[] { "Off" }, names(Filter("TaskStatus", FilterOperator.Equals, ((int)TaskStatus.Created).ToString())));
                Assert.Contains(_resources.GetTaskScheduleFilters(), f => f.Property == "ScheduleStatus" && f.Values.Any(v => v.Display == "Running"));

                // Every second day from the Monday start, and Tuesdays and Thursdays; the disabled
                // task has no runs. The past run carries its task's fields, which the filters take.
                Func<string, List<FilterProperty>> ofServer = status => new List<FilterProperty> { Filter("ServerName", FilterOperator.Like, server), Filter("ScheduleStatus", FilterOperator.Equals, status) };
                string running = ((int)TaskStatus.Running).ToString(), ready = ((int)TaskStatus.Ready).ToString();
                // Trace: Daily every 2 days from Monday 09:00 gives Mon, Wed and Fri; Weekly adds
                // Tue and Thu. Over the five days from start.Date that is start plus 0 to 4 days,
                // five runs in order.
                IList<TaskScheduleItem> runs = _resources.GetFilteredTaskSchedulesByRange(start.Date, start.Date.AddDays(5), 10, 1, ofServer(running));
                Assert.Equal(Enumerable.Range(0, 5).Select(d => (DateTime?)start.AddDays(d)), runs.Select(r => r.StartTime));
                // Each future run takes its task's name and current status, Running after the
                // execute above.
                Assert.All(runs, r => Assert.Equal(new object[] { "Daily", TaskStatus.Running }, new object[] { r.TaskName, r.Status }));
                // With Ready as the schedule status nothing is listed: daily is Running and the
                // disabled task has no runs.
                Assert.Empty(_resources.GetFilteredTaskSchedulesByRange(start.Date, start.Date.AddDays(5), 10, 1, ofServer(ready)));
                TaskScheduleSummary summary = _resources.GetFilteredTaskScheduleSummary(start.Date, start.Date.AddDays(5), ofServer(running)).Single();
                // The summary counts the same five runs both as scheduled and as running.
                Assert.Equal(new[] { 5, 5 }, new[] { summary.Scheduled, summary.Running });
                Assert.Contains(_resources.GetTaskSchedules(), s => s.TaskId == daily.id && s.TriggerId == 1);
                List<FilterProperty> pastFilters = ofServer(running);
                pastFilters.Add(Filter("TaskName", FilterOperator.Like, "Dai"));
                // The frame ends at 09:00 on the start day, so only the history row at 08:00 falls
                // in it. It matches the name and status filters because it carries its task's name
                // and status.
                TaskScheduleItem past = _resources.GetFilteredTaskForTimeFrame(start.Date, start, null, null, null, pastFilters).Page.Single();
                Assert.Equal(new object[] { "Daily", TaskStatus.Running }, new object[] { past.TaskName, past.Status });
                // The same frame with status Ready counts nothing.
                Assert.Equal(0, _resources.GetFilteredTaskForTimeFrame(start.Date, start, null, null, null, ofServer(ready)).TotalCount);
            }
            finally
            {
                StubDataSource.Instance.TaskHistories.Remove(history);
            }
        }

        [Fact]
        public void TaskRuns_AreTheHistoryBeforeNowAndTheTriggersUpToTheirExpiryFromNow()
        {
            string server = AddTaskMonitoredInstance();
            DateTime now = DateTime.Now;
            WindowsTask daily = NewTask(server, "Daily");
            daily.enabled = true;
            // Trace: the trigger fires at now minus 3, 2, 1 and 0 days, each less 1 minute; all of
            // these lie before now and are not listed. Now plus 1 day less 1 minute is listed, and
            // now plus 2 days less 1 minute falls after the expiry of now plus 2 days less 1 hour.
            daily.triggers.Add(new TaskTriggers { id = 1, triggerType = TaskTriggerType.Daily, taskStartDateTime = now.AddDays(-3).AddMinutes(-1), taskExpireDateTime = now.AddDays(2).AddHours(-1), enabled = true });
            _resources.CreateTask(daily);
            // TaskLevel "Error" makes this run read back with status Faulted.
            var history = new TaskHistory { TaskId = daily.id, DateTime = now.AddDays(-1).AddHours(-2), TaskLevel = "Error" };
            StubDataSource.Instance.TaskHistories.Add(history);
            try
            {
                // The failed run of the history, none the trigger had before now, its one run before it expires.
                var onServer = new List<FilterProperty> { Filter("ServerName", FilterOperator.Like, server) };
                IList<TaskScheduleItem> runs = _resources.GetFilteredTaskSchedulesByRange(now.AddDays(-4), now.AddDays(5), 10, 1, onServer);
                // Before now, only the history row counts; from now on, only trigger runs count,
                // so two runs come back in time order.
                Assert.Equal(new DateTime?[] { history.DateTime, now.AddDays(1).AddMinutes(-1) }, runs.Select(r => r.StartTime));
                Assert.Equal(TaskStatus.Faulted, runs[0].Status);
                // The time-frame view pages the same runs and counts them all.
                PaginationWrapper<TaskScheduleItem> frame = _resources.GetFilteredTaskForTimeFrame(now.AddDays(-4), now.AddDays(5), "1", "1", null, onServer);
                Assert.Equal(2, frame.TotalCount);
                Assert.Equal(runs.Skip(1).Select(r => r.StartTime), frame.Page.Select(r => r.StartTime));
            }
            finally
            {
                StubDataSource.Instance.TaskHistories.Remove(history);
            }
        }

        private ApplicationUser ApplicationUserOf(int userId)
        {
            // Returns null when the user is no longer in the application, which the removal checks
            // below rely on.
            return _resources.GetApplicationUsers(_applicationId).SingleOrDefault(u => u.User.Id == userId);
        }

        [Fact]
        public void UsersAndRoles_AreCreatedGivenRolesChangedAndDeleted()
        {
            // The stub data holds these two roles; the Operator role has id 2 and user 1 is an
            // Administrator.
            Assert.Equal(new[] { "Administrator", "Operator" }, _resources.GetApplicationRoles(_applicationId).Select(r => r.Name));
            Assert.Equal("Operator", _resources.GetApplicationRole(_applicationId, "2").Name);
            Assert.Contains(_resources.GetApplicationUsers(_applicationId), u => u.User.Id == 1 && u.Roles.Single().Name == "Administrator");

            string name = "Ops-" + Guid.NewGuid().ToString("N");
            User ops = _resources.CreateUser(new CreateUser { Name = name, Email = "ops@example.com" });
            User dba = _resources.CreateUser(new CreateUser { Name = "Dba-" + Guid.NewGuid().ToString("N") });
            Assert.NotEqual(ops.Id, dba.Id);
            // The stored user name is the lower-case form of the name given.
            Assert.Equal(name.ToLower(), ops.Name);

            // " Administrator " with its spaces still matches the role, and the roles come back in
            // the order given.
            var bothRoles = new Roles { new Role { Name = "Operator" }, new Role { Name = " Administrator " } };
            Assert.Equal(new[] { "Operator", "Administrator" }, _resources.AddRoleToApplicationUser(_applicationId, ops.Id.ToString(), bothRoles).Roles.Select(r => r.Name));
            // Only the "false" argument is given, so IsActive is switched off while the e-mail
            // address stays as it was.
            _resources.UpdateUser(ops.Id.ToString(), null, "false", null);
            Assert.False(ApplicationUserOf(ops.Id).User.IsActive);
            Assert.Equal("ops@example.com", ApplicationUserOf(ops.Id).User.EmailAddress);

            Assert.Equal("Administrator", _resources.RemoveRolesFromApplicationUser(_applicationId, ops.Id.ToString(), new Roles { new Role { Name = "Operator" } }).Roles.Single().Name);
            // Without roles the user leaves the application; a deleted user is gone.
            Assert.Null(_resources.RemoveRolesFromApplicationUser(_applicationId, ops.Id.ToString(), bothRoles));
            Assert.Null(ApplicationUserOf(ops.Id));
            _resources.DeleteUser(dba.Id.ToString());
            // A deleted user can't be updated: 404.
            Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => _resources.UpdateUser(dba.Id.ToString(), "back", null, null)));

            Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => _resources.GetApplicationRole(_applicationId, "99")));
            // An application id that isn't a number is answered with 400, as is a value other than
            // true or false for the active flag.
            Assert.Equal(HttpStatusCode.BadRequest, StatusOf(() => _resources.GetApplicationUsers("sjm")));
            Assert.Equal(HttpStatusCode.BadRequest, StatusOf(() => _resources.UpdateUser("1", null, "maybe", null)));
            // Creating roles answers 501.
            Assert.Equal(HttpStatusCode.NotImplemented, StatusOf(() => _resources.CreateApplicationRole(_applicationId, new CreateApplicationRole { Name = "Viewer" })));
        }

        [Fact]
        public void AlertSubscriptions_BelongToTheUserInThePath()
        {
            var subscriptions = new List<UserSubscription>
            {
                new UserSubscription { UserId = 1, AlertRuleId = 4, Status = EditStatus.New },
                new UserSubscription { UserId = 2, Severity = Severity.Critical, Status = EditStatus.New }
            };
            // The path's user id 7 is written into the body objects themselves, replacing 1 and 2.
            Assert.Equal(2, _resources.UpdateUserSubscriptions("7", subscriptions).Count);
            Assert.All(subscriptions, s => Assert.Equal(7, s.UserId));
            // The body says user 8, but the subscription is stored for user 7, which the userId
            // filter below finds.
            UserSubscription warnings = _resources.CreateUserSubscription("7", new UserSubscription { UserId = 8, Severity = Severity.Warning });

            var ofUser7 = new List<FilterProperty> { new FilterProperty("userId", FilterOperator.Equals) { Values = { new FilterTuple("7", "7") } } };
            // With no paging values the filter returns all three of user 7's subscriptions in the
            // order they were created.
            Assert.Equal(new[] { subscriptions[0].Id, subscriptions[1].Id, warnings.Id }, _resources.GetUserSubscriptions(null, null, null, ofUser7).Page.Select(s => s.Id));
            _resources.DeleteUserSubscription("7", subscriptions[0].Id.ToString());
            // After the delete, two remain; page "1" of size "1" holds the second, the Warning
            // subscription.
            PaginationWrapper<UserSubscription> page = _resources.GetUserSubscriptions(null, "1", "1", ofUser7);
            Assert.Equal(2, page.TotalCount);
            Assert.Equal(Severity.Warning, page.Page.Single().Severity);
            // Deleting it again finds nothing.
            Assert.Throws<ServiceException>(() => _resources.DeleteUserSubscription("7", subscriptions[0].Id.ToString()));

            // The path's user id replaces the one in the body; a rule and a severity together are refused.
            Assert.Throws<ServiceException>(() => _resources.CreateUserSubscription("0", new UserSubscription { UserId = 7, Severity = Severity.Warning }));
            Assert.Throws<ServiceException>(() => _resources.CreateUserSubscription("7", new UserSubscription { AlertRuleId = 4, Severity = Severity.Warning }));
            // Paging values come in another order than Core takes them.
            Assert.Throws<ServiceException>(() => _resources.GetUserSubscriptions(null, "0", "ten", null));
            // A subscription id that isn't a number is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, StatusOf(() => _resources.DeleteUserSubscription("7", "last")));
        }

        [Fact]
        public async Task EmailSettings_AreSavedAndTestedWithTheSettingsGiven()
        {
            Assert.NotNull(_resources.GetEmailNotificationConfiguration());
            // The stored configuration is put back in finally, since the save below replaces it
            // for every test.
            EmailNotificationConfiguration wasSaved = StubDataSource.Instance.EmailNotificationConfiguration;
            // A loopback listener on a free port acts as the SMTP server; SmtpReceiver reads one
            // mail from it on a background task.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            try
            {
                Task<string> received = Task.Run(() => SmtpReceiver.ReceiveOneMail(smtp));
                var settings = new EmailNotificationConfiguration
                {
                    SmtpServerName = "127.0.0.1", SmtpServerPort = ((IPEndPoint)smtp.LocalEndpoint).Port,
                    FromAddr = "sjm@example.com", ReplyToAddr = "dba@example.com", ToList = "ops@example.com;dba@example.com", Footer = "Footer"
                };
                _resources.SetEmailNotificationConfiguration(settings);
                EmailNotificationConfiguration saved = _resources.GetEmailNotificationConfiguration();
                // The saved configuration keeps the server, port and Reply-To, but its ToList
                // reads back as null.
                Assert.Equal(new object[] { "127.0.0.1", settings.SmtpServerPort, "dba@example.com", null }, new object[] { saved.SmtpServerName, saved.SmtpServerPort, saved.ReplyToAddr, saved.ToList });
                // Tested with settings of no Reply-To address.
                settings.ReplyToAddr = null;
                // The test mail goes out with the settings passed in, not the saved ones, so the
                // recipients of ToList are used.
                _resources.TestEmailNotificationConfiguration(settings);

                // Racing the receive against a 30 second delay makes a mail that never arrives
                // fail the test instead of hanging it.
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(TimeSpan.FromSeconds(30))));
                string mail = await received;
                Assert.Contains("Subject: SQL Enterprise Job Manager Test Email", mail);
                Assert.Contains("ops@example.com", mail);

                settings.ToList = null;
                // Without any recipient the test mail is refused.
                Assert.Throws<ServiceException>(() => _resources.TestEmailNotificationConfiguration(settings));
            }
            finally
            {
                smtp.Stop();
                StubDataSource.Instance.EmailNotificationConfiguration = wasSaved;
            }
        }

        [Fact]
        public void FilteredViews_AreSavedReadBackAndDeleted()
        {
            string view = "jobs-" + Guid.NewGuid().ToString("N");
            var failed = new List<FilterProperty> { new FilterProperty("status", FilterOperator.Equals) { Values = { new FilterTuple("2", "Failed") } } };
            var nightly = new List<FilterProperty> { new FilterProperty("name", FilterOperator.Like) { Values = { new FilterTuple("Nightly", "Nightly") } } };
            // Two filters are saved under one view name; GetFilterNames returns them in no
            // guaranteed order, hence the sort.
            _resources.AddUpdateFilterDetails("Failed", view, failed);
            _resources.AddUpdateFilterDetails("Nightly", view, nightly);

            Assert.Equal(new[] { "Failed", "Nightly" }, _resources.GetFilterNames(view).OrderBy(n => n));
            // The stored value keeps its key "2", not its display text.
            Assert.Equal("2", _resources.GetAllFilterDetails("Failed", view).Single().Values.Single().Key);
            _resources.DeleteFilter("Failed", view);
            Assert.Equal(new[] { "Nightly" }, _resources.GetFilterNames(view));

            // An unknown filter reads as none and deletes as nothing; another view has its own names.
            Assert.Empty(_resources.GetAllFilterDetails("Failed", view));
            // Deleting a filter name that doesn't exist doesn't throw.
            _resources.DeleteFilter("Unknown", view);
            Assert.Empty(_resources.GetFilterNames("other-" + view));
        }

        [Fact]
        public void UserPreferences_AreChangedOneAtATime()
        {
            // Two keys in one request are refused with a message containing "Only one preference".
            var twoKeys = new UserPreference { UserID = 1, ProductID = ConfigurationFacade.Instance.ProductId, KeyValueList = new List<KeyValue> { new KeyValue { Key = "theme" }, new KeyValue { Key = "pageSize" } } };

            Assert.Contains("Only one preference", Assert.ThrowsAny<Exception>(() => _resources.UpdatePreference(twoKeys)).Message);
        }

        [Fact]
        public void AuditLog_RecordsOperationsOnlyWhileSwitchedOn()
        {
            // The audit switch lives in the shared stub data, so its value is restored in finally.
            string wasEnabled = StubDataSource.Instance.AuditLogsEnabled;
            string server = AddTaskMonitoredInstance();
            WindowsTask audited = NewTask(server, "Audited"), unaudited = NewTask(server, "Unaudited");
            try
            {
                // The first task is created while auditing is on, the second after it is switched
                // off.
                _resources.UpdateAuditLogConfig("true");
                Assert.True(_resources.GetAuditLogConfig());
                _resources.CreateTask(audited);
                _resources.UpdateAuditLogConfig("false");
                Assert.False(_resources.GetAuditLogConfig());
                _resources.CreateTask(unaudited);

                // Page "0" with int.MaxValue as the size reads every entry.
                IList<string> entries = _resources.GetLogHistory("0", int.MaxValue.ToString(), null, null).Page.Select(r => r.LogInfo).ToList();
                Assert.Contains("Audited Task created", entries);
                Assert.DoesNotContain("Unaudited Task created", entries);
                // Switching auditing off writes its own entry, trailing space included.
                Assert.Contains("Audit Logs disabled ", entries);
                Assert.Contains(_resources.GetLogHistoryProperties(), f => f.Property == "LogType");
                // A page value that isn't a number throws ServiceException.
                Assert.Throws<ServiceException>(() => _resources.GetLogHistory("first", "10", null, null));
            }
            finally
            {
                StubDataSource.Instance.AuditLogsEnabled = wasEnabled;
            }
        }

        [Fact]
        public void Widgets_CountAlertsAndKeepTheirLimits()
        {
            WidgetsAlertStatus alerts = _resources.GetAlertsCount();
            // The four severity counts add up to the totals, for alerts and for monitored
            // instances alike.
            Assert.Equal(alerts.totalalerts, alerts.totalcriticalalerts + alerts.totalwarningalerts + alerts.totalinformationalalerts + alerts.totalokalerts);
            WidgetsInstanceStatus instances = _resources.GetInstanceStatus();
            Assert.Equal(instances.totalMonitoredInstances, instances.totalcriticalalerts + instances.totalwarningalerts + instances.totalinformationalalerts + instances.totalokalerts);

            // With a limit of "2" at most two instances come back, sorted by alert count
            // descending.
            IList<WidgetsTopInstanceByAlertCount> top = _resources.GetInstanceAlertCount("2");
            Assert.InRange(top.Count, 1, 2);
            Assert.Equal(top.Select(i => i.alertcount).OrderByDescending(c => c), top.Select(i => i.alertcount));
            // The latest failed job is listed only while its instance is managed.
            Instance host = new InstanceDAOStub().AddInstance(new Instance { Name = "WIDGETS-" + Guid.NewGuid().ToString("N"), Managed = true });
            // LastRun set to DateTime.MaxValue makes this the latest failed job, so a limit of "1"
            // returns it.
            var failed = new Job { Name = host.Name, InstanceId = host.Id, JobRunDetails = new JobRunDetails { LastRunOutcome = RunOutcome.Failed, LastRun = DateTime.MaxValue } };
            StubDataSource.Instance.Jobs.Add(failed);
            try
            {
                Assert.Equal(host.Name, _resources.GetFailedJobs("1").Single().jobname);
                // GetFailedJobs sees the change made on the returned instance, as the next assert
                // shows, and then leaves the job out.
                host.Managed = false;
                Assert.DoesNotContain(_resources.GetFailedJobs("1"), j => j.jobname == host.Name);
            }
            finally
            {
                StubDataSource.Instance.Jobs.Remove(failed);
            }
            // The schedule overview holds exactly one entry.
            Assert.Single(_resources.GetScheduleOverview());
            // A limit that isn't a number lists nothing.
            Assert.Empty(_resources.GetInstanceAlertCount("two"));
        }
    }
}
