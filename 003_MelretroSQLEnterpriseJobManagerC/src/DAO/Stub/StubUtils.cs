/*
 * Filters in-memory lists by one named property using reflection, and copies chosen fields from
 * one domain object onto another. One shared instance is reached through Instance. FilterList
 * looks up the property on T once per call. It then tests each element's value with a matcher
 * picked by the filter's operator: exact text, substring or numeric range. The copy methods assign
 * fields from a source onto an existing target in place, so the target keeps its own identity and
 * every field they skip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    class StubUtils
    {
        #region Singleton
        /// <summary>
        /// Lazy creates its value thread-safely by default, so the constructor runs at most once
        /// even when several threads read Instance for the first time together.
        /// </summary>
        private static readonly Lazy<StubUtils> instance = new Lazy<StubUtils>(() => new StubUtils());
        public static StubUtils Instance
        {
            get { return instance.Value; }
        }
        
        /// <summary>
        /// The private constructor leaves Instance as the only way to obtain an object.
        /// </summary>
        private StubUtils() { }
        #endregion

        #region Logic
        public IList<T> FilterList<T>(IList<T> list, FilterProperty filterProperty)
        {
            // The two-argument overload uses this default table. A caller passing its own table to
            // the other overload needs both the "equals" and "like" keys, or the lookup throws
            // KeyNotFoundException when the first element is tested; an empty list never reaches
            // the lookup.
            Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>> functions = new Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>>
            {
                { "equals", ListElementsAreEqualToProperty },
                { "like", ListElementsContainsProperty }
            };
            return FilterList(list, filterProperty, functions);
        }
        /// <summary>
        /// Returns the list unchanged when no property is named, the property does not exist on T,
        /// or the operator has no case. Otherwise a new list is returned and the input is not
        /// modified. A range is matched here whatever the operator table.
        /// </summary>
        public IList<T> FilterList<T>(IList<T> list, FilterProperty filterProperty, IDictionary<string, Func<object, IEnumerable<FilterTuple>, bool>> functions)
        {
            IList<T> sol = list;
            // filterProperty itself must not be null, because its Property is read before anything
            // else.
            if (string.IsNullOrEmpty(filterProperty.Property))
                return list;
            
            // The property is found whatever the case of its name, so "alerttype" resolves to
            // "AlertType" and "serverName" to "serverName"; a property of T comes before one it hides.
            var property = typeof (T).GetProperties().FirstOrDefault(p => p.Name.Equals(filterProperty.Property, StringComparison.OrdinalIgnoreCase));
            if (property != null)
            {
                // Each case builds a new list with ToList, calling GetValue and the matcher once
                // per element. An operator outside these three cases leaves sol pointing at the
                // input list itself.
                switch (filterProperty.FilterOperator)
                {
                    case FilterOperator.Equals:
                        sol = sol.Where(t => functions["equals"].Invoke(property.GetValue(t, null), filterProperty.Values)).ToList();
                        break;
                    case FilterOperator.Like:
                        sol = sol.Where(t => functions["like"].Invoke(property.GetValue(t, null), filterProperty.Values)).ToList();
                        break;
                    case FilterOperator.Range:
                        sol = sol.Where(t => ListElementsAreInRangeOfProperty(property.GetValue(t, null), filterProperty.Values)).ToList();
                        break;
                }
            }
            return sol;
        }
        private bool ListElementsAreEqualToProperty(object value, IEnumerable<FilterTuple> list)
        {
            // An enum is compared by its number as invariant text, so key "2" matches the member
            // whose value is 2, not its name. Unboxing to int works only for enums whose
            // underlying type is int.
            if (value != null && value.GetType().IsEnum)
            {
                return list.Any(valuePair => valuePair.Key.Equals(((int)value).ToString(CultureInfo.InvariantCulture)));
            }
            
            // A bool is compared as "1" for true and "0" for false.
            if (value is bool)
            {
                return list.Any(valuePair => valuePair.Key.Equals(Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture)));
            }
            
            // Other values are compared by their ToString text, which for numbers and dates
            // follows the current culture. The comparison is exact and case-sensitive, one
            // matching key is enough, and a null value never matches.
            return value != null && list.Any(valuePair => valuePair.Key.Equals(value.ToString()));
        }
        private bool ListElementsContainsProperty(object value, IEnumerable<FilterTuple> list)
        {
            // Here the value's text must contain the key, not the other way round: enum value 12
            // matches key "1", and true matches key "1".
            if (value != null && value.GetType().IsEnum)
            {
                return list.Any(valuePair => ((int)value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
            }

            if (value is bool)
            {
                return list.Any(valuePair => Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
            }

            // String.Contains is ordinal and case-sensitive, so "ServerA01" matches key "A0" but
            // not "a0". An empty key matches every non-null value.
            return value != null && list.Any(valuePair => value.ToString().Contains(valuePair.Key));
        }
        /// <summary>
        /// Each key is a range "min|max" of numbers, both ends included, as the repository's range
        /// filters read it; a key without a maximum has no upper end. A null value never matches.
        /// </summary>
        private bool ListElementsAreInRangeOfProperty(object value, IEnumerable<FilterTuple> list)
        {
            return value != null && list.Any(valuePair =>
            {
                // Traced: key "5|10" with value 7 gives 7 >= 5 and 7 <= 10, a match. Key "5|" or
                // "5" matches 5 and above, and value 4 matches neither.
                string[] ends = valuePair.Key.Split('|');
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return number >= double.Parse(ends[0], CultureInfo.InvariantCulture) && (ends.Length < 2 || ends[1].Length == 0 || number <= double.Parse(ends[1], CultureInfo.InvariantCulture));
            });
        }
        public void CopyInstance(Instance to, Instance from, bool fromRemote)
        {
            // The two branches copy disjoint sets of fields, and a call copies only one set. True
            // takes name, agent status, edition, job counts, status and version; false takes
            // owner, scheduled seconds, location and comments.
            if (fromRemote)
            {
                to.Name = from.Name;
                to.AgentStatus = from.AgentStatus;
                to.Edition = from.Edition;
                to.NumberJobs = from.NumberJobs;
                to.NumberJobsFailure = from.NumberJobsFailure;
                to.Status = from.Status;
                to.StatusText = from.StatusText;
                to.Version = from.Version;
                return;
            }
            to.Owner = from.Owner;
            to.ScheduledSeconds = from.ScheduledSeconds;
            to.Location = from.Location;
            to.Comments = from.Comments;
        }
        public void CopyJob(Job to, Job from)
        {
            to.Category = from.Category;
            to.CategoryId = from.CategoryId;
            to.Enabled = from.Enabled;
            to.Instance = from.Instance;
            to.Name = from.Name;
            to.Scheduled = from.Scheduled;
            to.Status = from.Status;
            // Run details are copied field by field into the target's existing object, and only
            // when both sides have one. A null on either side leaves the target's details as they
            // were.
            if (from.JobRunDetails != null && to.JobRunDetails != null)
            {
                to.JobRunDetails.LastRun = from.JobRunDetails.LastRun;
                to.JobRunDetails.LastRunDuration = from.JobRunDetails.LastRunDuration;
                to.JobRunDetails.LastRunOutcome = from.JobRunDetails.LastRunOutcome;
                to.JobRunDetails.NextRun = from.JobRunDetails.NextRun;
            }
            to.RemoteId = from.RemoteId;
        }
        public void CopyJobChain(JobChain to, JobChain from)
        {
            to.Enabled = from.Enabled;
            to.Instance = from.Instance;
            to.Name = from.Name;
            to.Scheduled = from.Scheduled;
            to.Status = from.Status;
            // Same rule as in CopyJob, but unlike CopyJob no RemoteId is copied here.
            if (from.JobChainRunDetails != null && to.JobChainRunDetails != null)
            {
                to.JobChainRunDetails.LastRun = from.JobChainRunDetails.LastRun;
                to.JobChainRunDetails.RunDuration = from.JobChainRunDetails.RunDuration;
                to.JobChainRunDetails.LastRunOutcome = from.JobChainRunDetails.LastRunOutcome;
                to.JobChainRunDetails.NextRun = from.JobChainRunDetails.NextRun;
            }
        }

        public void CopyJobStep(JobStep to, JobStep from)
        {
            to.Name = from.Name;
        }

        public void CopyJobSchedule(JobSchedule to, JobSchedule from)
        {
            to.NextRun = from.NextRun;
        }

        public void CopySchedule(Schedule to, Schedule from)
        {
            to.Name = from.Name;
            // Both the combined start and end date-times and their separate date and time parts
            // are copied, with no check that they agree.
            to.ActiveEndDateTime = from.ActiveEndDateTime;
            to.ActiveStartDateTime = from.ActiveStartDateTime;
            to.Enabled = from.Enabled;
            to.FreqInterval = from.FreqInterval;
            to.FreqRecurrenceFactor = from.FreqRecurrenceFactor;
            to.FreqRelativeInterval = from.FreqRelativeInterval;
            to.FreqSubdayInterval = from.FreqSubdayInterval;
            to.FreqSubdayType = from.FreqSubdayType;
            to.FreqType = from.FreqType;
            to.ActiveStartDate = from.ActiveStartDate;
            to.ActiveStartTime = from.ActiveStartTime;
            to.ActiveEndDate = from.ActiveEndDate;
            to.ActiveEndTime = from.ActiveEndTime;
        }
        public void CopyCategory(Category to, Category from)
        {
            to.Name = from.Name;
            // The target's Id and InstanceId are left as they are.
            to.RemoteId = from.RemoteId;
        }

        public void CopyAlertRule(AlertRule to, AlertRule from)
        {
            // Only these four fields are copied; the target's Alerts, Configurations, AlertType
            // and AlertAction are kept.
            to.Name = from.Name;
            to.Description = from.Description;
            to.Enabled = from.Enabled;
            to.SeverityType = from.SeverityType;
        }
        #endregion
    }
}
