/*
 * Wraps a central REST "core service" and the local SQL repository for this job manager. Every
 * REST call builds a RestClient against a URL from the properties below and sends it through
 * MakeRequest, which adds admin credentials. The registered application record and the core
 * service's instance list are kept in static caches guarded by locks. The cached application is
 * cleared when the configured base URL changes. Most operations log failures and return null or 0,
 * while a throwError/throwException flag on some overloads turns failures into exceptions. Many
 * calls first run AddApplication, so the application is registered before its instances or tags
 * are touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Rest;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Repository;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    /// <summary>
    /// Static and stateful: every cache below is shared by all callers in the process, and each one
    /// is read and written only under its own lock object.
    /// </summary>
    public static class MelretroCoreServices
    {
        #region Constants

        /// <summary>
        /// Abbreviation used to tell this product's application record apart from others in the
        /// core service's application list, compared ignoring case.
        /// </summary>
        private const string APP_ABBREVIATION = "SQLEJM";

        /// <summary>
        /// XML namespace for common-layer contracts; it is internal, so only this assembly refers
        /// to it.
        /// </summary>
        internal const string CommonLayerNamespace = "http://schemas.melretro.example/commonlayer";

        #endregion

        private static readonly TracerX.Logger Log = TracerX.Logger.GetLogger("Melretro.SQLEnterpriseJobManager.Core.CommonLayer.MelretroCoreServices");

        /// <summary>
        /// Runs once before first use of the class, so the cached application is cleared from the
        /// very first base URL change onward.
        /// </summary>
        static MelretroCoreServices()
        {
            ConfigurationFacade.Instance.CoreServicesBaseUrlChanged += CoreSettings_CoreServicesBaseUrlChanged;
        }

        #region Urls to common layer methods

        /// <summary>
        /// Each URL property is rebuilt from the current configuration on every read, so a changed
        /// CoreServicesBaseUrl takes effect at once without a restart.
        /// </summary>
        public static string InstancesUrl
        { 
            get
            {
                return string.Format("{0}/Instances", ConfigurationFacade.Instance.CoreServicesBaseUrl);
            }
        }

        public static string DatabasesUrl
        {
            get
            {
                return string.Format("{0}/Databases", ConfigurationFacade.Instance.CoreServicesBaseUrl);
            }
        }

        public static string ApplicationsUrl
        {
            get
            {
                return string.Format("{0}/Applications", ConfigurationFacade.Instance.CoreServicesBaseUrl);
            }
        }

        /// <summary>
        /// Unlike the other builders, this one takes its base from the local loopback host, the
        /// configured ServicePort and a fixed versioned path, not from CoreServicesBaseUrl. For
        /// example, port 8080 and appid 3 give
        /// ".../SQLEnterpriseJobManager/v1/Applications/3/Instances" on the local machine.
        /// </summary>
        public static string ApplicationInstancesUrl(int appid)
        {
            return string.Format("{0}/Applications/{1}/Instances", string.Concat("http://127.0.0.1:", ConfigurationFacade.Instance.ServicePort, "/SQLEnterpriseJobManager/v1"), appid);
        }

        public static string ApplicationInstanceTagsUrl(int appid, int instanceid)
        {
            return string.Format("{0}/Applications/{1}/Instances/{2}/Tags", ConfigurationFacade.Instance.CoreServicesBaseUrl, appid, instanceid);
        }

        public static string ApplicationTagsUrl(int appid)
        {
            return string.Format("{0}/Applications/{1}/Tags", ConfigurationFacade.Instance.CoreServicesBaseUrl, appid);
        }

        public static string ApplicationTagsInstancesUrl(int appid)
        {
            return string.Format("{0}/Applications/{1}/Tags/Instances", ConfigurationFacade.Instance.CoreServicesBaseUrl, appid);
        }

        public static string ApplicationTagsInstancesCountUrl(int appid)
        {
            // The "$" path segment and the "q=count" query are passed through literally. The
            // result is a single URL string for the given application id.
            return string.Format("{0}/Applications/{1}/Tags/$/Instances?q=count", ConfigurationFacade.Instance.CoreServicesBaseUrl, appid);
        }

        public static string AllTagsUrl()
        {
            return string.Format("{0}/Tags", ConfigurationFacade.Instance.CoreServicesBaseUrl);
        }

        public static string InstanceTagsUrl(int instanceId)
        {
            return string.Format("{0}/Instances/{1}/Tags", ConfigurationFacade.Instance.CoreServicesBaseUrl, instanceId);
        }

        #endregion

        /// <summary>
        /// Clearing _application makes the next GetApplication() fetch the list again from the new
        /// base URL, so a record cached from the old service is not reused.
        /// </summary>
        private static void CoreSettings_CoreServicesBaseUrlChanged(object sender, EventArgs e)
        {
            lock (_lockApplication)
            {
                _application = null;
            }
        }

        #region User Preferences

        /// <summary>
        /// Get the user's product preferences
        /// </summary>
        /// <param name="userPreference"></param>
        /// <returns></returns>
        public static List<KeyValue> GetUserPreferences(UserPreference userPreference)
        {
            // The key names are sent as one XML parameter, so a single stored procedure call
            // returns all requested preferences at once.
            using (Log.InfoCall("GetUserPreferences"))
            {
                try
                {
                    using (var connection = RepositoryManager.OpenConnection())
                    {
                        // Builds "<Keys><Key>a</Key>...</Keys>" from the non-empty keys; for keys
                        // "a", "" and "b" the result is "<Keys><Key>a</Key><Key>b</Key></Keys>".
                        // An empty list still sends "<Keys></Keys>". Keys are appended as they
                        // stand, with no escaping.
                        StringBuilder keysXML = new StringBuilder("<Keys>");
                        foreach (KeyValue item in userPreference.KeyValueList)
                        {
                            string key = item.Key;
                            if (!string.IsNullOrEmpty(key))
                            {
                                keysXML.Append("<Key>").Append(key).Append("</Key>");
                            }
                        }
                        keysXML.Append("</Keys>");

                        var paramKeyXML = SqlServerHelper.NewParameter("@KeysXML", System.Data.SqlDbType.NVarChar, keysXML.ToString());
                        
                        System.Data.SqlClient.SqlParameter userParam = SqlServerHelper.NewParameter("@UserID", System.Data.SqlDbType.Int, userPreference.UserID);
                        System.Data.SqlClient.SqlParameter productParam = SqlServerHelper.NewParameter("@ProductID", System.Data.SqlDbType.Int, userPreference.ProductID);
                        using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "dbo.p_GetUserPreferences", userParam, productParam, paramKeyXML))
                        {
                            List<KeyValue> preferenceList = new List<KeyValue>();
                            // This first instance is replaced on every row, so each list entry is
                            // a distinct object. With no rows the method returns an empty list,
                            // not null.
                            KeyValue preference = new KeyValue();
                            while (r.Read())
                            {
                                preference = new KeyValue();
                                preference.Key = r.ReadColumn<string>("PreferenceKey");
                                preference.Value = r.ReadColumn<string>("PreferenceValue");
                                preferenceList.Add(preference);
                            }
                            return preferenceList;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with the product id and rethrown unchanged, so callers see
                    // the original exception.
                    Log.ErrorFormat("Error updating application {0}: {1}", userPreference.ProductID, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets a user's preference
        /// </summary>
        /// <param name="userPreference"></param>
        public static void UpdateUserPreference(UserPreference userPreference)
        {
            using (Log.InfoCall("GetUserPreference"))
            {
                try
                {
                    // Exactly one key/value pair is accepted; a count of zero also throws here.
                    // Validation happens before a connection is opened.
                    if (userPreference.KeyValueList.Count != 1)
                    {
                        throw new Exception("Multiple preference keys provided. Only one preference can be updated");
                    }
                    // Only the key must be non-empty; the value is passed as given, so a null or
                    // empty value reaches the stored procedure.
                    if (string.IsNullOrEmpty(userPreference.KeyValueList[0].Key))
                    {
                        throw new Exception("No preference key or value provided");
                    }
                    using (var connection = RepositoryManager.OpenConnection())
                    {
                        System.Data.SqlClient.SqlParameter keyParam = SqlServerHelper.NewParameter("@PreferenceKey", System.Data.SqlDbType.NVarChar, userPreference.KeyValueList[0].Key);
                        System.Data.SqlClient.SqlParameter valueParam = SqlServerHelper.NewParameter("@PreferenceValue", System.Data.SqlDbType.NVarChar, userPreference.KeyValueList[0].Value);
                        System.Data.SqlClient.SqlParameter userParam = SqlServerHelper.NewParameter("@UserID", System.Data.SqlDbType.Int, userPreference.UserID);
                        System.Data.SqlClient.SqlParameter productParam = SqlServerHelper.NewParameter("@ProductID", System.Data.SqlDbType.Int, userPreference.ProductID);

                        // A single add-or-update procedure is called, so the caller does not need
                        // to know whether the preference already exists.
                        SqlServerHelper.ExecuteNonQueryStoredProc(connection, "dbo.p_UserPreferenceAddUpdate", userParam, productParam, keyParam, valueParam);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error updating application {0}: {1}", userPreference.ProductID, ex);
                    throw;
                }
            }
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Message text for the ApplicationException wrappers below. It embeds the current base
        /// URL, so it reflects configuration at the time of the failure.
        /// </summary>
        public static string CORE_SERVICES_ERROR
        {
            get
            {
                return string.Format("An error occurred accessing {0}.  Please verify that the Melretro Core Service is running.", ConfigurationFacade.Instance.CoreServicesBaseUrl);
            }
        }

        /// <summary>
        /// Ping failure throttling state: the last exception and when it was seen, both read and
        /// written under _lockPingException.
        /// </summary>
        private static object _lockPingException = new object();
        private static Exception _pingException = null;
        private static DateTime _pingExceptionTime = DateTime.MinValue;

        public static void Ping()
        {
            Ping(false);
        }

        /// <summary>
        /// Sends an ICMP echo to the host part of CoreServicesBaseUrl and logs the reply status.
        /// Failures are only logged; throwError does not change the flow shown here.
        /// </summary>
        public static void Ping(bool throwError)
        {
            using (Log.VerboseCall(string.Format("Ping({0})", ConfigurationFacade.Instance.CoreServicesBaseUrl)))
            {
                try
                {
                    using (Ping pingSender = new Ping())
                    {
                        // Only the host is pinged; scheme, port and path of the URL play no part.
                        // A malformed URL throws here and lands in the catch below.
                        System.Uri uri = new System.Uri(ConfigurationFacade.Instance.CoreServicesBaseUrl);
                        Log.VerboseFormat("Ping {0}...", uri.Host);
                        PingReply reply = pingSender.Send(uri.Host);

                        Log.VerboseFormat("Ping {0} status:{1} ({2})", uri.Host, reply.Status.GetDescription(), reply.Status);
                    }
                }
                catch (Exception e)
                {
                    lock (_lockPingException)
                    {
                        // A full exception log is written for the first failure, for a message
                        // different from the last one, or when the last failure is over an hour
                        // old. Any other failure is logged verbosely only.
                        if (_pingException == null)
                        {
                            ExceptionLogger.Log(Log, "Ping() Exception1", e);
                        }
                        else if (_pingException.Message != e.Message)
                        {
                            ExceptionLogger.Log(Log, "Ping() Exception2", e);
                        }
                        else if (_pingExceptionTime < DateTime.UtcNow.AddHours(-1))
                        {
                            ExceptionLogger.Log(Log, "Ping() Exception3", e);
                        }
                        else
                        {
                            Log.VerboseFormat("Ping() error '{0}'", e.Message);
                        }
                        // The time is refreshed on every failure, even when throttled. For
                        // example, identical errors at 0:00, 0:40 and 1:30 log fully only at 0:00,
                        // because each later one is within an hour of the one before it.
                        _pingExceptionTime = DateTime.UtcNow;
                        _pingException = e;
                    }
                }
            }
        }

        /// <summary>
        /// Cached application record for this product, set by GetApplication or AddApplication and
        /// cleared on a base URL change.
        /// </summary>
        private static object _lockApplication = new object();
        private static Application _application = null;

        public static Application GetApplication()
        {
            return GetApplication(false);
        }

        /// <summary>
        /// With throwError false a cached application is returned without a network call. Passing
        /// true always queries the service and rethrows any failure instead of returning null.
        /// </summary>
        public static Application GetApplication(bool throwError)
        {
            try
            {
                if (!throwError)
                {
                    lock (_lockApplication)
                    {
                        if (_application != null)
                        {
                            return _application;
                        }
                    }
                }

                RestClient client = new RestClient();
                client.EndPoint = ApplicationsUrl;
                client.Method = HttpVerb.GET;

                string responseText = MakeRequest(client);
                Applications rsp = JsonHelper.FromJSON<Core.CommonLayer.Applications>(responseText);
                // Picks the record whose abbreviation matches APP_ABBREVIATION and whose
                // ServiceBaseUrl matches this host's BaseUrl, both ignoring case. This lets
                // several hosts of the same product register separately.
                Application app = rsp.Find(a => string.Compare(a.Abbreviation, APP_ABBREVIATION, true) == 0 && 0 == string.Compare(a.ServiceBaseUrl, ConfigurationFacade.Instance.BaseUrl, true));

                // A missing match is not cached, so later calls keep querying until the
                // application exists.
                if (app != null)
                {
                    lock (_lockApplication)
                    {
                        _application = app;
                    }
                }

                // Returns null both when no record matches and when the request fails with
                // throwError false.
                return app;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log("GetApplication() Exception!", e);
                if (throwError)
                {
                    throw;
                }
            }
            return null;

        }

        /// <summary>
        /// True when the application already exists or was created. Failures are swallowed by
        /// AddApplication(false).
        /// </summary>
        public static bool TryAddApplication()
        {
            return null != AddApplication();
        }

        public static Application AddApplication()
        {
            return AddApplication(false);
        }

        /// <summary>
        /// Looks up the application first and POSTs a new one only when no matching record is
        /// found, so repeated calls do not create duplicates through this path. With throwException
        /// true, failures come back as an ApplicationException carrying CORE_SERVICES_ERROR.
        /// </summary>
        public static Application AddApplication(bool throwException)
        {
            using (Log.InfoCall(string.Format("AddApplication({0})", ConfigurationFacade.Instance.CoreServicesBaseUrl)))
            {
                try
                {
                    Application application = GetApplication();
                    // Checked again because GetApplication() may return the cached record, which
                    // could have been stored by an earlier POST response instead of a filtered
                    // lookup.
                    if (application != null && string.Compare(application.Abbreviation, APP_ABBREVIATION, true) == 0 && 0 == string.Compare(application.ServiceBaseUrl, ConfigurationFacade.Instance.BaseUrl, true))
                    {
                        return application;
                    }

                    CreateApplication app = new CreateApplication();
                    app.Abbreviation = APP_ABBREVIATION;
                    app.Name = "SQL Enterprise Job Manager";
                    app.Version = typeof(MelretroCoreServices).Assembly.GetName().Version.ToString();
                    app.ServiceBaseUrl = ConfigurationFacade.Instance.BaseUrl;

                    RestClient client = new RestClient();
                    client.EndPoint = ApplicationsUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = app.ToJSON();

                    string responseText = MakeRequest(client);
                    application = JsonHelper.FromJSON<Core.CommonLayer.Application>(responseText);
                    // The POST response is cached as is, without the abbreviation/URL check used
                    // by GetApplication.
                    lock (_lockApplication)
                    {
                        _application = application;
                    }
                    return application;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddApplication() Exception", e);
                    if (throwException)
                    {
                        throw new ApplicationException(CORE_SERVICES_ERROR, e);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Registers instances by name only, stamps each with the current UTC time, and caches
        /// whatever the service returns. Returns null on any failure, after logging it.
        /// </summary>
        public static CreateInstanceResults AddInstances(IEnumerable<string> instances)
        {
            using (Log.InfoCall(string.Format("AddInstances({0})", ConfigurationFacade.Instance.CoreServicesBaseUrl)))
            {
                try
                {
                    Core.CommonLayer.CreateInstances newInstances = new Core.CommonLayer.CreateInstances();
                    foreach (string i in instances)
                    {
                        // Each name gets its own timestamp read, so entries in one batch can
                        // differ by a few ticks.
                        newInstances.Add(new CreateInstance() { Name = i, UtcFirstSeen = System.DateTime.UtcNow });
                    }

                    RestClient client = new RestClient();
                    client.EndPoint = InstancesUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = newInstances.ToJSON();

                    string responseText = MakeRequest(client);
                    var rsp = JsonHelper.FromJSON<CreateInstanceResults>(responseText);
                    CacheCommonInstances(rsp);
                    return rsp;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddInstances() Exception", e);
                }

                return null;
            }
        }

        /// <summary>
        /// Same flow as the name-only overload, but it also copies owner, location and comments
        /// from the domain objects. UtcFirstSeen is taken from DateTime.Now here.
        /// </summary>
        public static CreateInstanceResults AddInstances(List<Domain.Instance> instances)
        {
            using (Log.InfoCall(string.Format("AddInstances({0})", ConfigurationFacade.Instance.CoreServicesBaseUrl)))
            {
                try
                {
                    Core.CommonLayer.CreateInstances newInstances = new Core.CommonLayer.CreateInstances();
                    foreach (Domain.Instance i in instances)
                    {
                        newInstances.Add(new CreateInstance() { Name = i.Name, UtcFirstSeen = System.DateTime.Now, Owner = i.Owner, Location = i.Location, Comments = i.Comments });
                    }

                    RestClient client = new RestClient();
                    client.EndPoint = InstancesUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = newInstances.ToJSON();

                    string responseText = MakeRequest(client);
                    var rsp = JsonHelper.FromJSON<CreateInstanceResults>(responseText);
                    // The results go into the name and id caches, so later GetCommonInstance
                    // lookups for these instances need no service call.
                    CacheCommonInstances(rsp);
                    return rsp;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddInstances() Exception", e);
                }

                return null;
            }
        }

        /// <summary>
        /// POSTs a one-element database list. The response is parsed only so that a malformed reply
        /// reaches the catch; the parsed value is discarded and failures are only logged.
        /// </summary>
        public static void AddDatabases(string name, string owner)
        {
            using (Log.InfoCall(string.Format("AddDatabases({0})", ConfigurationFacade.Instance.CoreServicesBaseUrl)))
            {
                try
                {
                    Core.CommonLayer.CreateDatabases newDatabases = new Core.CommonLayer.CreateDatabases();
                    newDatabases.Add(new CreateDatabase() { Name = name, Owner = owner });

                    RestClient client = new RestClient();
                    client.EndPoint = DatabasesUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = newDatabases.ToJSON();

                    string responseText = MakeRequest(client);
                    JsonHelper.FromJSON<CreateDatabaseResults>(responseText);

                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddDatabases() Exception", e);
                }
            }
        }

        /// <summary>
        /// Two views of the same core-service instances, one keyed by name and one by id, kept in
        /// step and guarded by _lockCommonInstances. The name dictionary uses the default comparer,
        /// so name lookups are case-sensitive.
        /// </summary>
        private static object _lockCommonInstances = new object();
        private static Dictionary<string, CommonInstance> _commonInstances = new Dictionary<string, CommonInstance>();
        private static Dictionary<int, CommonInstance> _commonInstancesById = new Dictionary<int, CommonInstance>();

        /// <summary>
        /// Null results and entries without an Instance are skipped. A repeated name or id
        /// overwrites the earlier entry, so the latest response wins.
        /// </summary>
        private static void CacheCommonInstances(CreateInstanceResults r)
        {
            if (r == null)
            {
                return;
            }

            lock (_lockCommonInstances)
            {
                foreach (CreateInstanceResult pair in r)
                {
                    if (pair != null && pair.Instance != null)
                    {
                        _commonInstances[pair.Instance.Name] = pair.Instance;
                        _commonInstancesById[pair.Instance.Id] = pair.Instance;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first created result whose name matches the requested name ignoring case. It
        /// returns null if the request failed or no result matches.
        /// </summary>
        internal static CommonInstance AddInstance(Domain.Instance instance)
        {
            var created = AddInstances(new List<Domain.Instance>() { instance });
            if (created == null)
            {
                return null;
            }

            foreach (CreateInstanceResult result in created)
            {
                if (result.Instance != null && string.Compare(result.Instance.Name, instance.Name, true) == 0)
                {
                    return result.Instance;
                }
            }
            return null;
        }

        internal static CommonInstance AddInstance(string name)
        {
            var created = AddInstances(new List<string>() { name });
            if (created == null)
            {
                return null;
            }

            foreach (CreateInstanceResult result in created)
            {
                if (result.Instance != null && string.Compare(result.Instance.Name, name, true) == 0)
                {
                    return result.Instance;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads weighted tags for one instance from the local repository, not the REST service:
        /// column 0 is the tag name and column 1 the integer weight. Any failure is logged and
        /// rethrown wrapped in an ApplicationException.
        /// </summary>
        internal static WeightedTags GetApplicationInstanceTags(string instanceID)
        {
            try
            {
                WeightedTags weightedTags = new WeightedTags();

                using (var connection = RepositoryManager.OpenConnection())
                {
                    System.Data.SqlClient.SqlParameter paramInstanceID = SqlServerHelper.NewParameter("@InstanceID", System.Data.SqlDbType.Int, instanceID);
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_InstanceTags", paramInstanceID))
                    {
                        while (reader.Read())
                        {
                            WeightedTag tag = new WeightedTag();
                            tag.Name = reader.GetString(0);
                            tag.Weight = reader.GetInt32(1);

                            weightedTags.Add(tag);
                        }
                    }
                }
                return weightedTags;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Log, string.Format("GetApplicationInstanceTags({0}) Failed!", instanceID), ex);
                throw new ApplicationException(MelretroCoreServices.CORE_SERVICES_ERROR, ex);
            }
        }

        /// <summary>
        /// Same shape as GetApplicationInstanceTags but for a database id and the database tag
        /// procedure. With no rows it returns an empty collection.
        /// </summary>
        internal static WeightedTags GetDatabaseTags(string databseID)
        {
            try
            {
                WeightedTags weightedTags = new WeightedTags();

                using (var connection = RepositoryManager.OpenConnection())
                {
                    System.Data.SqlClient.SqlParameter paramDatabaseID = SqlServerHelper.NewParameter("@DatabaseID", System.Data.SqlDbType.Int, databseID);
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DatabaseTags", paramDatabaseID))
                    {
                        while (reader.Read())
                        {
                            WeightedTag tag = new WeightedTag();
                            tag.Name = reader.GetString(0);
                            tag.Weight = reader.GetInt32(1);

                            weightedTags.Add(tag);
                        }
                    }
                }
                return weightedTags;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Log, string.Format("DatabaseTags({0}) Failed!", databseID), ex);
                throw new ApplicationException(MelretroCoreServices.CORE_SERVICES_ERROR, ex);
            }
        }

        /// <summary>
        /// Registers or fetches the application first because the tag URL needs its id. Returns
        /// null if that fails or the tag request fails.
        /// </summary>
        internal static WeightedTags GetApplicationTags()
        {
            try
            {
                Application app = AddApplication();
                if (app == null)
                {
                    Log.Debug("Common layer failed to return application id");
                    return null;
                }

                RestClient client = new RestClient();
                client.EndPoint = ApplicationTagsUrl(app.Id);
                client.Method = HttpVerb.GET;

                WeightedTags tags = JsonHelper.FromJSON<WeightedTags>(MakeRequest(client));
                return tags;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetApplicationTags() Failed!", e);
            }
            return null;
        }

        /// <summary>
        /// Groups consecutive rows that share a tag name, so it depends on the procedure returning
        /// rows ordered by tag. Rows (A,1), (A,2), (B,3), (NULL,4) give A:[1,2], B:[3] and "":[4],
        /// with untagged instances under the empty name. Unsorted rows would make the same tag
        /// appear in more than one group.
        /// </summary>
        internal static TagMembersList GetTagMembers()
        {
            try
            {
                TagMembersList members = new TagMembersList();

                using (var connection = RepositoryManager.OpenConnection())
                {
                    System.Data.SqlClient.SqlParameter  param = SqlServerHelper.NewParameter("@IncludeUntagged", System.Data.SqlDbType.Bit, true);
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstancesByTag", param))
                    {
                        TagMembers tagMembers = null;
                        while (reader.Read())
                        {
                            // A null tag becomes string.Empty so the Equals comparison below never
                            // runs on a null name.
                            string sTag = (reader.IsDBNull(0) ? string.Empty : reader.GetString(0));

                            // Tag names are compared case-sensitively, so "A" and "a" form
                            // separate groups.
                            if (null == tagMembers || !sTag.Equals(tagMembers.Name))
                            {
                                tagMembers = new TagMembers();
                                tagMembers.Name = sTag;
                                tagMembers.Instances = new IntIds();

                                members.Add(tagMembers);
                            }

                            tagMembers.Instances.Add(reader.GetInt32(1));
                        }
                    }
                }
                return members;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetTagMembers() Failed!", e);
            }
            return null;
        }

        /// <summary>
        /// Keeps the first column of the last row read. No rows, or any failure, yields 0, so
        /// callers cannot tell an error from a real zero.
        /// </summary>
        internal static int GetInstanceWithNoTagsCount()
        {
            using (Log.DebugCall("GetTagMembers()"))
            {
                try
                {
                    int instancesWithoutTagsCount = 0;

                    using (var connection = RepositoryManager.OpenConnection())
                    {
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceCountWithNoTags"))
                        {
                            while (reader.Read())
                            {
                                instancesWithoutTagsCount = reader.GetInt32(0);
                            }
                        }
                    }
                    return instancesWithoutTagsCount;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "GetTagMembers() Failed!", e);
                }
                return 0;
            }
        }

        /// <summary>
        /// Fetches every tag known to the core service, not only this application's tags. Returns
        /// null on failure.
        /// </summary>
        internal static WeightedTags GetAllTags()
        {
            try
            {
                RestClient client = new RestClient();
                client.EndPoint = AllTagsUrl();
                client.Method = HttpVerb.GET;

                WeightedTags tags = JsonHelper.FromJSON<WeightedTags>(MakeRequest(client));
                return tags;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetAllTags() Failed!", e);
            }
            return null;
        }

        /// <summary>
        /// A null tag set or an empty name returns at once with no request. Otherwise the whole tag
        /// set is sent with PUT to the instance's tag URL.
        /// </summary>
        internal static void SetInstanceTags(string name, Tags tags)
        {
            if (tags == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            int common_id = 0;
            try
            {
                // GetCommonInstanceId can add the instance to the core service as a side effect.
                // It returns 0 when the name cannot be resolved, and the PUT is still sent with
                // that id.
                common_id = GetCommonInstanceId(name);
                RestClient client = new RestClient();
                client.EndPoint = InstanceTagsUrl(common_id);
                client.Method = HttpVerb.PUT;
                client.PostData = tags.ToJSON();
                Log.DebugFormat("Associating tags for instance {0} using url {1} (Tags:{2})", common_id, client.EndPoint, tags.ToDelimitedString(","));
                Log.DebugFormat("PostData: {0}", client.PostData);

                MakeRequest(client);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, string.Format("SetInstanceTags({0}, {1}) Failed!", name, common_id), e);
            }
        }

        /// <summary>
        /// Looks in the id cache first and reloads the full instance list from the service only on
        /// a miss. The lock is held across that reload, so concurrent lookups wait for one request
        /// instead of each sending their own.
        /// </summary>
        public static CommonInstance GetCommonInstance(int id, bool throwException)
        {
            lock (_lockCommonInstances)
            {
                CommonInstance result = null;
                if (_commonInstancesById.TryGetValue(id, out result) && result != null)
                {
                    return result;
                }

                LoadCommonInstanceCache(throwException);

                if (_commonInstancesById.TryGetValue(id, out result) && result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes both caches without taking the lock itself, so callers must already hold
        /// _lockCommonInstances; both callers do. Entries are added or overwritten, never removed,
        /// so an instance deleted on the service stays cached.
        /// </summary>
        private static void LoadCommonInstanceCache(bool throwException)
        {
            using (Log.DebugCall("LoadCommonInstanceCache()"))
            {
                CommonInstanceCollection instances = GetInstances(throwException);
                if (instances == null)
                {
                    return;
                }

                foreach (CommonInstance i in instances)
                {
                    _commonInstances[i.Name] = i;
                    _commonInstancesById[i.Id] = i;
                    Log.DebugFormat("LoadCommonInstanceCache({0}, {1})", i.Name, i.Id);
                }
            }
        }

        /// <summary>
        /// Checks the name cache, then reloads the full list, and as a last resort creates the
        /// instance. The add runs after the lock is released, and CacheCommonInstances takes the
        /// lock again to store the result.
        /// </summary>
        public static CommonInstance GetCommonInstance(string name)
        {
            lock (_lockCommonInstances)
            {
                CommonInstance result = null;
                if (_commonInstances.TryGetValue(name, out result) && result != null)
                {
                    return result;
                }

                LoadCommonInstanceCache(false);

                if (_commonInstances.TryGetValue(name, out result) && result != null)
                {
                    return result;
                }
            }

            // try adding it because we couldn't find it in the cache
            return AddInstance(name);
        }

        /// <summary>
        /// Maps a name to its core-service id, with 0 meaning the instance could not be found or
        /// created.
        /// </summary>
        public static int GetCommonInstanceId(string name)
        {
            CommonInstance instance = GetCommonInstance(name);
            if (instance == null)
            {
                return 0;
            }
            return instance.Id;
        }

        /// <summary>
        /// Ensures the instance exists in the core service, then links it to this application with
        /// the given managed flag. If the add fails, nothing is linked and only a debug message is
        /// written.
        /// </summary>
        internal static void SetApplicationInstance(Domain.Instance i, bool managed)
        {
            var instance = AddInstance(i);
            if (instance == null)
            {
                Log.DebugFormat("Core failed to add instance {0}", i.Name);
                return;
            }

            Log.DebugFormat("Set application instance {0} - {1} managed:{2}", instance.Name, instance.Id, managed);

            SetApplicationInstance(instance.Id, managed);
        }

        internal static void SetApplicationInstance(string name, bool managed)
        {
            var instance = AddInstance(name);
            if (instance == null)
            {
                Log.DebugFormat("Core failed to add instance {0}", name);
                return;
            }

            Log.DebugFormat("Set application instance {0} - {1} managed:{2}", instance.Name, instance.Id, managed);

            SetApplicationInstance(instance.Id, managed);
        }

        /// <summary>
        /// Registers the application if needed, then POSTs a one-element request list that sets
        /// IsManaged for the instance under this application. The response text is only logged, and
        /// failures are logged and swallowed.
        /// </summary>
        internal static void SetApplicationInstance(int common_instance_id, bool managed)
        {
            try
            {
                Application app = AddApplication();
                if (app == null)
                {
                    Log.Debug("Common layer failed to return application id");
                    return;
                }

                RestClient client = new RestClient();
                client.EndPoint = Core.CommonLayer.MelretroCoreServices.ApplicationInstancesUrl(app.Id);
                client.Method = HttpVerb.POST;

                Core.Domain.SetApplicationInstanceRequests requests = new Core.Domain.SetApplicationInstanceRequests {
                    new Core.Domain.SetApplicationInstanceManaged { InstanceId = common_instance_id, IsManaged = managed } };
                client.PostData = requests.ToJSON();

                Log.DebugFormat("Associating instance {0} to application {1} using url {2} (IsManaged:{3})", common_instance_id, app.Id, client.EndPoint, managed);
                Log.DebugFormat("PostData: {0}", client.PostData);                
                Log.DebugFormat("ResponseData: {0}", MakeRequest(client));
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, string.Format("SetApplicationInstance({0}) Failed!", common_instance_id), e);
            }
        }

        /// <summary>
        /// Returns the full instance list, or null on failure; with throwException true, failures
        /// are wrapped in an ApplicationException carrying CORE_SERVICES_ERROR.
        /// </summary>
        internal static CommonInstanceCollection GetInstances(bool throwException)
        {
            try
            {
                RestClient client = new RestClient();
                client.EndPoint = InstancesUrl;
                client.Method = HttpVerb.GET;

                CommonInstanceCollection instances = JsonHelper.FromJSON<CommonInstanceCollection>(MakeRequest(client));
                if (instances != null)
                {
                    Log.DebugFormat("There were {0} instances returned by the common layer", instances.Count);
                }

                return instances;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetInstances() Failed!", e);
                if (throwException)
                {
                    throw new ApplicationException(CORE_SERVICES_ERROR, e);
                }
            }
            return null;
        }

        /// <summary>
        /// The application lookup runs outside the try, so with throwException true its
        /// ApplicationException reaches the caller directly. The "ismanaged=true" query limits the
        /// list to instances this application manages.
        /// </summary>
        internal static CommonInstanceCollection GetApplicationInstances(bool throwException)
        {
            Application app = AddApplication(throwException);
            if (app == null)
            {
                Log.Debug("Common layer failed to return application id before loading application instances");
                return null;
            }

            try
            {
                RestClient client = new RestClient();
                client.EndPoint = ApplicationInstancesUrl(app.Id) + "?ismanaged=true";
                client.Method = HttpVerb.GET;

                CommonInstanceCollection instances = JsonHelper.FromJSON<CommonInstanceCollection>(MakeRequest(client));
                if (instances != null)
                {
                    Log.DebugFormat("There were {0} instances returned by the common layer", instances.Count);
                }

                return instances;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetApplicationInstances() Failed!", e);
                if (throwException)
                {
                    throw new ApplicationException(CORE_SERVICES_ERROR, e);
                }
            }
            return null;
        }

        /// <summary>
        /// Sets credentials from the current configuration on each call, so changed admin
        /// credentials apply to the next request. Returns the raw response body, and any transport
        /// error goes to the caller's catch.
        /// </summary>
        private static string MakeRequest(RestClient client)
        {
            // Add authentication to the request.  
            string username = Facade.ConfigurationFacade.Instance.ServiceAdminUser;
            string password = Facade.ConfigurationFacade.Instance.ServiceAdminPassword;

            client.SetAuthenticationHeader(username, password);
            Log.Info("Making Calls to REST API - " + client.EndPoint);
            return client.MakeRequest();
        }

        #endregion
    }
}
