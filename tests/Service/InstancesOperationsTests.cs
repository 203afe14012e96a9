/*
 * Calls SjmResources directly, as the web host would, against the in-memory StubDataSource and the
 * shared facades. Failures come out as ResourceException, and AssertStatus checks the HTTP status
 * each one carries. The store and facades are shared across tests, so each test tags its instance
 * names with a fresh GUID, finds them again through Managed's Like filter, and removes them at the
 * end. Any global setting a test changes is put back in a finally block. Some tests add rows
 * straight to StubDataSource for cases the resources can't create, then check whether removing
 * instances takes those rows along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Impl;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Constants;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services;
using Melretro.SQLEnterpriseJobManager.Core.Services.Licensing;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The instance, licence and collector operations of SjmResources, called as the web host
    /// calls them, on the in-memory DAO layer. Every test works on instances of its own, named
    /// with a unique tag.
    /// </summary>
    public class InstancesOperationsTests
    {
        /// <summary>
        /// The object holds no test data of its own; what it reads and writes is the shared
        /// StubDataSource and facade singletons that the tests also touch directly.
        /// </summary>
        private readonly SjmResources _resources = new SjmResources();

        [Fact]
        public void Status_CountsTheManagedInstancesAndGivesTheProductVersion()
        {
            ServiceStatusWrapper status = _resources.GetServiceStatus();

            Assert.Equal("2.1.0.0", _resources.GetVersion());
            Assert.Equal(_resources.GetVersion(), status.Version);
            Assert.True(status.CanRun);
            Assert.Equal("OK", status.ServiceStatuses[0].Message);
            // The message is matched against the live count from ServiceFacade rather than a fixed
            // number, because other tests add and remove instances in the same store.
            Assert.Contains(status.ServiceStatuses, s => s.Message == string.Format("{0} managed instances are monitored.", ServiceFacade.Instance.InstanceService.GetManagedInstanceCount()));

            // A repository that can't be reached ("np:" fails at once under Mono) is an error with the reason.
            ServiceStatus unreachable = new ProductService(new DAOProvider("np:127.0.0.1", "SQLEnterpriseJobManager", "", "", "Integrated")).GetRepositoryStatus();
            Assert.Equal((int)ServiceState.Error, unreachable.State);
            Assert.Contains("named pipes", unreachable.Error.Message);
        }

        [Fact]
        public void CoreServicesUrl_IsReadBackAfterItIsSet_AndApplicationIdsMustBeNumbers()
        {
            // The current URL is saved and written back in finally, so later tests see it
            // unchanged even if the assertion fails.
            string old = _resources.GetCoreServicesBaseUrl();
            try
            {
                _resources.SetCoreServicesBaseUrl("http://127.0.0.1:1/MelretroCoreServices");
                Assert.Equal("http://127.0.0.1:1/MelretroCoreServices", _resources.GetCoreServicesBaseUrl());
            }
            finally
            {
                _resources.SetCoreServicesBaseUrl(old);
            }
            // "SQLEJM" is not a number, and the call answers that application id with 400.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.SetApplicationInstances("SQLEJM", new SetApplicationInstanceRequests()));
        }

        [Fact]
        public void ProductConfiguration_IsReadBackByName_AndTheScheduleProjectionDefaultsTo45()
        {
            // A fresh key keeps this setting apart from any left by earlier runs.
            string key = "Key" + Guid.NewGuid().ToString("N");
            _resources.SetConfigurationForProduct(key, "first");
            // Setting the same name twice replaces the value, so reading it back gives the single
            // value "second" rather than both.
            _resources.SetConfigurationForProduct(key, "second");
            Assert.Equal(new[] { "second" }, _resources.GetConfigurationForProduct(key));

            // The stored projection value is kept here and restored in finally.
            string projection = _resources.GetConfigurationForProduct("ScheduleProjection")[0];
            try
            {
                // An empty value reads back as the default "45".
                _resources.SetConfigurationForProduct("ScheduleProjection", "");
                Assert.Equal(new[] { "45" }, _resources.GetConfigurationForProduct("ScheduleProjection"));
            }
            finally
            {
                _resources.SetConfigurationForProduct("ScheduleProjection", projection);
            }
        }

        [Fact]
        public void ManagedInstances_AreAddedEditedAndRemovedByName()
        {
            // Every name in this test contains the tag, so Managed(tag) finds just these
            // instances.
            string tag = Guid.NewGuid().ToString("N");
            string a = "HOST-" + tag + @"\A", b = "HOST-" + tag + @"\B", c = "HOST-" + tag + @"\C";

            // The results come back in the order the names were sent.
            SQLInstanceConnectionStatusCollection added = _resources.BulkAddInstances(Bulk("dba", a, b));
            Assert.Equal(new[] { a, b }, added.Select(s => s.InstanceName));
            Assert.All(added, s => Assert.Equal((int)ActionResults.Success, s.ErrorCode));

            // A name already managed, in any case, fails on its own; the others are still added.
            SQLInstanceConnectionStatusCollection again = _resources.BulkAddInstances(Bulk("dba", a.ToLowerInvariant(), c));
            // The lowercase copy of A at index 0 is refused, while C at index 1 is added.
            Assert.Equal((int)ActionResults.Failed, again[0].ErrorCode);
            Assert.Equal((int)CoreErrorCode.InstanceAlreadyExists, again[0].Error.ApplicationErrorCode);
            Assert.Equal((int)ActionResults.Success, again[1].ErrorCode);

            IList<Instance> managed = Managed(tag);
            // The names are sorted before comparing, because Managed's order is not asserted; with
            // the shared prefix, the sort gives A, B, C.
            Assert.Equal(new[] { a, b, c }, managed.Select(i => i.Name).OrderBy(n => n));
            Assert.All(managed, i => Assert.Equal("dba", i.Owner));
            // 3600 is the GroomingSeconds that Bulk sends, read back from the stored instance.
            Assert.Equal(3600UL, _resources.GetInstanceById(managed[0].Id.ToString()).GroomingSeconds);

            // Only B is named in the edit, so A keeps owner "dba", as the last check of this block
            // shows.
            _resources.BulkEditInstances(new BulkSQLInstanceAdd { InstanceNames = new List<string> { b }, Owner = "ops", Location = "Room 2", ScheduledSeconds = 600 });
            Instance edited = _resources.GetInstanceById(managed.Single(i => i.Name == b).Id.ToString());
            Assert.Equal("ops", edited.Owner);
            Assert.Equal("Room 2", edited.Location);
            Assert.Equal("dba", _resources.GetInstanceById(managed.Single(i => i.Name == a).Id.ToString()).Owner);

            // C is updated from settings sent for it alone, with a two-hour maintenance window on Sunday nights.
            string idC = managed.Single(i => i.Name == c).Id.ToString();
            // The times are in integer form, so 230000 is the 23:00:00 start that the windows
            // below begin at.
            var sundays = new Schedule { FreqType = 8, FreqInterval = 1, FreqRecurrenceFactor = 1, ActiveStartDate = 20400101, ActiveStartTime = 230000, ActiveEndDate = 99991231, ActiveEndTime = 235959 };
            _resources.UpdateInstance(new Instance { Name = c, Owner = "dev", Location = "Lab", ScheduledSeconds = 600, Credentials = new Credentials { Login = "sjm", AuthType = SqlServerSecurityModel.User }, MaintenanceMode = new MaintenanceMode { hasMaintenance = HasMaintenance.Yes, MaintDuration = 2, RemoteSchedule = sundays } }, idC);
            Instance updated = _resources.GetInstanceById(idC);
            Assert.Equal(new[] { "dev", "Lab", "sjm" }, new[] { updated.Owner, updated.Location, updated.Credentials.Login });
            // A new InstanceMaintMode is built on each call of march, so every call reads C's
            // current maintenance state for the same two-week range.
            Func<InstanceMaintMode> march = () => _resources.GetInstanceMaintModeTime(new InstanceMaintMode { instanceName = c, maintModeTime = { new MaintModeTime(new DateTime(2040, 3, 1), new DateTime(2040, 3, 15)) } });
            InstanceMaintMode windows = march();
            // With a 23:00 start and MaintDuration 2, the first window ends two hours later at
            // 01:00 the next day; the two starts are seven days apart.
            Assert.Equal(new[] { new DateTime(2040, 3, 4, 23, 0, 0), new DateTime(2040, 3, 11, 23, 0, 0) }, windows.maintModeTime.Select(w => w.MaintStartTime.Value));
            Assert.Equal(new DateTime(2040, 3, 5, 1, 0, 0), windows.maintModeTime[0].MaintEndTime);
            // This edit sends no maintenance, and the range still gives two windows, so the
            // maintenance C had is kept.
            _resources.BulkEditInstances(new BulkSQLInstanceAdd { InstanceNames = new List<string> { c }, Owner = "ops", ScheduledSeconds = 600 });
            Assert.Equal(2, march().maintModeTime.Count);

            // The time zones are read from the instances (here the in-memory servers'), in the order
            // given; an edit that leaves out the time zone and maintenance keeps them.
            StubDataSource.Instance.Instances.Single(i => i.Name == c).TimeZoneKey = "Tokyo Standard Time";
            // This edit leaves out TimeZoneKey and MaintenanceMode, and passes back the
            // credentials read earlier.
            _resources.UpdateInstance(new Instance { Name = c, Owner = "dev", ScheduledSeconds = 600, Credentials = updated.Credentials }, idC);
            Assert.Equal(2, march().maintModeTime.Count);
            // The lowercase C is still matched, and A, which has no time zone set, gives null in
            // second place.
            Assert.Equal(new[] { "Tokyo Standard Time", null }, _resources.GetTimezoneInstances(Bulk("dba", c.ToLowerInvariant(), a)));
            // int.MaxValue serves as an id that no instance has.
            AssertStatus(HttpStatusCode.NotFound, () => _resources.UpdateInstance(new Instance(), int.MaxValue.ToString()));

            AssertStatus(HttpStatusCode.NotFound, () => _resources.BulkEditInstances(new BulkSQLInstanceAdd { InstanceNames = new List<string> { "HOST-" + tag + @"\NONE" } }));
            // A non-numeric id gives 400, while a well-formed id that matches nothing gives 404.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetInstanceById("B"));
            AssertStatus(HttpStatusCode.NotFound, () => _resources.GetInstanceById(int.MaxValue.ToString()));

            // A job of A with a run (its job row and a step row), and the application link of another
            // instance whose Core Services id is A's id.
            string idA = managed.Single(i => i.Name == a).Id.ToString();
            Assert.True(_resources.CreateJob(idA, new RemoteJob { Name = "job-" + tag, Owner = new Owner { Name = "sa" } }).Success);
            Job job = _resources.GetJob(idA, "job-" + tag);
            // The first row carries the job's instance and name, and the second is a step row with
            // StepId 1 and only the job id.
            var runs = new[] { new JobHistory { JobId = job.Id, Instance = job.Instance, Name = job.Name }, new JobHistory { JobId = job.Id, StepId = 1 } };
            runs.ToList().ForEach(StubDataSource.Instance.JobHistories.Add);
            var link = new ApplicationInstance { ApplicationId = 1, InstanceId = job.InstanceId, IsManaged = true };
            StubDataSource.Instance.ApplicationInstances.Add(link);

            // Managed is empty right after the call, but the stub rows are polled for up to 10
            // seconds before the history rows are checked.
            _resources.RemoveInstances(managed.Select(i => i.Id).ToList());
            Assert.Empty(Managed(tag));
            // ToList takes a snapshot, so each poll reads a copy instead of the live store.
            Assert.True(SpinWait.SpinUntil(() => StubDataSource.Instance.Instances.ToList().All(i => managed.All(m => m.Id != i.Id)), 10000), "The instances were not deleted.");
            Assert.DoesNotContain(StubDataSource.Instance.JobHistories, runs.Contains);
            // Remove returns true only if the link is still stored, so this shows the removal left
            // the link in place; it also takes the link out for later tests.
            Assert.True(StubDataSource.Instance.ApplicationInstances.Remove(link));
        }

        [Fact]
        public void Instances_RemovedAtOnceTakeTheirAlertsAndRuns()
        {
            string tag = Guid.NewGuid().ToString("N");
            // Forty instances are added, named 0 to 39 after the tag.
            _resources.BulkAddInstances(Bulk("dba", Enumerable.Range(0, 40).Select(n => "HOST-" + tag + @"\" + n).ToArray()));
            IList<Instance> added = Managed(tag);
            // An alert of each in one rule, and a run on each of a job no longer stored.
            var rule = new AlertRule { Alerts = added.Select(i => new Alert { TargetId = i.Id }).ToList() };
            StubDataSource.Instance.AlertRules.Add(rule);
            // JobId -1 matches no stored job, so these runs are tied to their instance only by its
            // name.
            List<JobHistory> runs = added.Select(i => new JobHistory { JobId = -1, Instance = i.Name }).ToList();
            runs.ForEach(StubDataSource.Instance.JobHistories.Add);

            // Removed one call each, the instances are removed at once.
            Parallel.ForEach(added, i => _resources.RemoveInstances(new List<int> { i.Id }));
            Assert.True(SpinWait.SpinUntil(() => StubDataSource.Instance.Instances.ToList().All(i => added.All(m => m.Id != i.Id)), 10000), "The instances were not deleted.");
            // The rule is taken out of the store before its list is checked; by then the removals
            // must have emptied the Alerts of this same rule object.
            StubDataSource.Instance.AlertRules.Remove(rule);
            Assert.Empty(rule.Alerts);
            Assert.DoesNotContain(StubDataSource.Instance.JobHistories, runs.Contains);
        }

        [Fact]
        public void Lookups_GiveTheWmiNamespaceAndTheOperatorsCommonToTheJobsInstances()
        {
            string tag = Guid.NewGuid().ToString("N");
            string named = "HOST-" + tag + @"\SALES", unnamed = "HOST-" + tag;
            _resources.BulkAddInstances(Bulk("dba", named, unnamed));
            IList<Instance> managed = Managed(tag);

            // A name with a backslash maps to the part after it, and one without maps to
            // MSSQLSERVER.
            Assert.Equal(@"\\.\root\Microsoft\SqlServer\ServerEvents\SALES", _resources.GetWmiNamespace(managed.Single(i => i.Name == named).Id.ToString()));
            Assert.Equal(@"\\.\root\Microsoft\SqlServer\ServerEvents\MSSQLSERVER", _resources.GetWmiNamespace(managed.Single(i => i.Name == unnamed).Id.ToString()));

            // The seeded instances 1 and 2 share the operator "DBA Team"; each has one of its own.
            Assert.Equal(new[] { "DBA Team" }, _resources.GetAlertNotificationOperators(new List<Job> { new Job { InstanceId = 1 }, new Job { InstanceId = 2 }, new Job { InstanceId = 1 } }));
            // A single instance gives both its shared and its own operator, sorted here before
            // comparing. Several instances, even with an id repeated, give only the operators
            // common to all of them, listed once.
            Assert.Equal(new[] { "DBA Team", "Operator 1" }, _resources.GetAlertNotificationOperators(new List<Job> { new Job { InstanceId = 1 } }).OrderBy(n => n));

            // Each also has a category, a database and performance counters of its own, and 1 is the
            // master server of the others.
            var both = new List<string> { "1", "2" };
            // The same two instances give the one shared operator as full operator objects.
            Assert.Equal(new[] { "DBA Team" }, _resources.GetSysOperators(both).Select(o => o.Name));
            // Only categories found on both instances are expected, so "Category 1" of instance 1
            // appears alone but drops out when instance 2 is added.
            Assert.Equal(new[] { "Jobs from MSX", "[Uncategorized (Multi-Server)]" }, _resources.GetJobCategories("MULTI-SERVER", both));
            Assert.Contains("Category 1", _resources.GetJobCategories("LOCAL", new List<string> { "1" }));
            Assert.DoesNotContain("Category 1", _resources.GetJobCategories("LOCAL", both));
            // The database list comes back sorted, and the instances of the SQLServer:Databases
            // counter object match it when sorted case-insensitively.
            Assert.Equal(new[] { "Database 1", "master", "model", "msdb", "tempdb" }, _resources.GetDbList("1"));
            Assert.Equal(_resources.GetDbList("2"), _resources.GetPerformanceObject("2", "SQLServer:Databases").Instances.Select(i => i.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            Assert.Contains(_resources.GetPerformanceObjects("2"), o => o.KeyName == "SQLServer:Buffer Manager");
            Assert.Contains(_resources.GetServerTargets("1"), t => t.Server == "Instance 2");

            Assert.Equal(new[] { 0, 1, 2 }, _resources.GetJobAlertTypes().Select(t => t.Id));
            // "one" is not a numeric instance id, which the call answers with 400.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetStepRunAsUser("one", "TSQL"));
            _resources.RemoveInstances(managed.Select(i => i.Id).ToList());
        }

        [Fact]
        public void CollectNow_QueuesAManagedInstanceAndMarksAnUnknownOneInvalid()
        {
            string tag = Guid.NewGuid().ToString("N");
            // The Instances counter of the collected version is read before the add, because
            // adding an instance is expected to raise it.
            ulong before = _resources.GetCollectedVersion().Instances;
            _resources.BulkAddInstances(Bulk("dba", "HOST-" + tag));
            Assert.True(_resources.GetCollectedVersion().Instances > before);

            int id = Managed(tag).Single().Id;
            // Each request comes back with its status set, in the order sent: the managed id gives
            // Succeeded, and int.MaxValue, which no instance has, gives Invalid.
            IList<CollectorRequest> requests = _resources.AddCollectorRequest(new List<CollectorRequest>
            {
                new CollectorRequest { InstanceId = id, RequestStatus = RequestStatus.Unknow },
                new CollectorRequest { InstanceId = int.MaxValue, RequestStatus = RequestStatus.Unknow }
            });

            Assert.Equal(RequestStatus.Succeeded, requests[0].RequestStatus);
            Assert.Equal(RequestStatus.Invalid, requests[1].RequestStatus);
            _resources.RemoveInstances(new List<int> { id });
        }

        [Fact]
        public void ChangeNotifications_OnlyUserNoticesAreTaken_AndProductConfigurationNeedsAName()
        {
            // Type "I", and type "U" with Add, are answered with 501; a "U" Update for ResourceId
            // 3 is answered with 400. Both product configuration calls are answered with 501.
            AssertStatus(HttpStatusCode.NotImplemented, () => _resources.ReceiveChangeNotification(new ChangeNotification { ResourceType = "I", ResourceId = 3, ChangeType = ChangeType.Delete }));
            AssertStatus(HttpStatusCode.NotImplemented, () => _resources.ReceiveChangeNotification(new ChangeNotification { ResourceType = "U", ResourceId = 3, ChangeType = ChangeType.Add }));
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.ReceiveChangeNotification(new ChangeNotification { ResourceType = "U", ResourceId = 3, ChangeType = ChangeType.Update }));
            AssertStatus(HttpStatusCode.NotImplemented, () => _resources.GetProductConfiguration());
            AssertStatus(HttpStatusCode.NotImplemented, () => _resources.SetProductConfiguration());
        }

        /// <summary>
        /// The licence is read from the in-memory store, where LicenseService's first check stores
        /// its trial key; that key and the keys given are not valid (the licence library reads none).
        /// </summary>
        [Fact]
        public void License_IsReadAndDecodedAndARefusedKeyIsAnsweredBadRequest()
        {
            // The licence flags on the facade are global, so their values are saved here and put
            // back in finally.
            bool wasExpired = ConfigurationFacade.Instance.LicenseExpired;
            int licensed = ConfigurationFacade.Instance.NumberLicensedInstances;
            try
            {
                LicenseDetails current = _resources.GetLicenseDetails();
                List<License> stored = StubDataSource.Instance.Licenses.ToList();
                // The key shown is the first stored row.
                Assert.Equal(stored[0].Key, current.KeyString);
                // Of two stored keys, the newest is the one read.
                var newest = new License { ID = stored.Max(l => l.ID) + 1, Key = "NEWER-12345-KEY" };
                StubDataSource.Instance.Licenses.Add(newest);
                Assert.Equal(newest.Key, ServiceFacade.Instance.LicenseService.GetLicense().Key);
                StubDataSource.Instance.Licenses.Remove(newest);
                // The key read is not valid, and the facade is left marked as expired.
                Assert.Equal(LicenseStatus.KeyNotValid, current.Status);
                Assert.True(ConfigurationFacade.Instance.LicenseExpired);

                // Decoding a key only reports on it: the key string is echoed, the status is
                // KeyNotValid, and the comment holds the reason.
                LicenseDetails decoded = _resources.DecodeLicense("ABCDE-12345-FGHIJ");
                Assert.Equal("ABCDE-12345-FGHIJ", decoded.KeyString);
                Assert.Equal(LicenseStatus.KeyNotValid, decoded.Status);
                Assert.False(string.IsNullOrEmpty(decoded.Comment));

                // Setting the same key is refused with 400 and the same comment that DecodeLicense
                // gave, and the store keeps exactly the rows it had.
                ResourceException refused = AssertStatus(HttpStatusCode.BadRequest, () => _resources.SetLicense("ABCDE-12345-FGHIJ"));
                Assert.Equal(decoded.Comment, refused.Detail.Message);
                Assert.Equal(stored, StubDataSource.Instance.Licenses);
            }
            finally
            {
                ConfigurationFacade.Instance.LicenseExpired = wasExpired;
                ConfigurationFacade.Instance.NumberLicensedInstances = licensed;
            }
        }

        /// <summary>
        /// Each call uses integrated credentials, a 300-second schedule and 3600-second grooming,
        /// with the names in the order given.
        /// </summary>
        private static BulkSQLInstanceAdd Bulk(string owner, params string[] names)
        {
            return new BulkSQLInstanceAdd
            {
                InstanceNames = names.ToList(),
                InstanceCredentials = new Credentials { AuthType = SqlServerSecurityModel.Integrated },
                Owner = owner,
                ScheduledSeconds = 300,
                GroomingSeconds = 3600
            };
        }

        /// <summary>The managed instances whose name holds the tag.</summary>
        private IList<Instance> Managed(string tag)
        {
            // The Like filter is on Name, with the tag as both parts of the tuple; the three null
            // arguments leave the other query options unset.
            var byName = new FilterProperty("Name", FilterOperator.Like) { Values = new List<FilterTuple> { new FilterTuple(tag, tag) } };
            return _resources.GetFilteredManagedInstances(null, null, null, new List<FilterProperty> { byName }).Page;
        }

        private static ResourceException AssertStatus(HttpStatusCode status, Action call)
        {
            // Assert.Throws matches the exact type ResourceException, not a subtype; the exception
            // is returned so callers can also check its detail.
            ResourceException ex = Assert.Throws<ResourceException>(call);
            Assert.Equal(status, ex.StatusCode);
            return ex;
        }
    }
}
