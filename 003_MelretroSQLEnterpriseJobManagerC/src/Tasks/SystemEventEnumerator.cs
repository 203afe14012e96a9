using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace Melretro.SQLEnterpriseJobManager.Core.Tasks
{
    /// <summary>
    /// Lists the event logs and event providers of a computer through the Windows Event Log
    /// service. A null or empty computer name means the local computer.
    /// </summary>
    public static class SystemEventEnumerator
    {
        /// <summary>
        /// Names of all event logs of the computer, for example "Application" or "System".
        /// </summary>
        public static string[] GetEventLogs(string computerName)
        {
            using (var session = OpenSession(computerName))
            {
                return new List<string>(session.GetLogNames()).ToArray();
            }
        }

        /// <summary>
        /// Names of the providers that write to the given log, or of every provider of the
        /// computer when no log is given. With getDisplayName, each provider's display name is
        /// returned instead where it has one.
        /// </summary>
        public static string[] GetEventProviders(string computerName, string log = null, bool getDisplayName = false)
        {
            using (var session = OpenSession(computerName))
            {
                IEnumerable<string> names;
                if (string.IsNullOrEmpty(log))
                {
                    names = session.GetProviderNames();
                }
                else
                {
                    using (var config = new EventLogConfiguration(log, session))
                    {
                        names = new List<string>(config.ProviderNames);
                    }
                }

                var result = new List<string>();
                foreach (var name in names)
                {
                    result.Add(getDisplayName ? GetDisplayName(session, name) : name);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Removes repeated items in place, keeping the first of each.
        /// </summary>
        public static void RemoveDuplicates<T>(List<T> list)
        {
            var seen = new HashSet<T>();
            list.RemoveAll(item => !seen.Add(item));
        }

        private static EventLogSession OpenSession(string computerName)
        {
            return string.IsNullOrEmpty(computerName) ? new EventLogSession() : new EventLogSession(computerName);
        }

        /// <summary>
        /// A provider whose metadata cannot be read, or that has no display name, keeps its name.
        /// </summary>
        private static string GetDisplayName(EventLogSession session, string providerName)
        {
            try
            {
                using (var metadata = new ProviderMetadata(providerName, session, CultureInfo.CurrentCulture))
                {
                    return string.IsNullOrEmpty(metadata.DisplayName) ? providerName : metadata.DisplayName;
                }
            }
            catch (Exception)
            {
                return providerName;
            }
        }
    }
}
