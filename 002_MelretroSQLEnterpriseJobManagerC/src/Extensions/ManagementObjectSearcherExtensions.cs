/*
 * Runs a WMI query and hands each returned object to a callback, disposing every object and then
 * the result collection.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    using System;
    using System.Management;

    public static class ManagementObjectSearcherExtensions
    {
        /// <summary>
        /// Returns how many non-null objects were visited. The count goes up before the callback
        /// runs, so failed callbacks still count. A null searcher gives 0, and a null action means
        /// objects are only counted and disposed.
        /// </summary>
        public static int ForEachAndDispose(this ManagementObjectSearcher mos, Action<ManagementObject> a)
        {
            int count = 0;
            if (mos == null) return count;
            using (ManagementObjectCollection queryCollection = mos.Get())
            {
                foreach (ManagementObject m in queryCollection) // wmi results
                {
                    if (m == null) continue;
                    count++;
                    if (a != null)
                    {
                        try
                        {
                            a(m);
                        }
                        catch (Exception ex)
                        {
                            // A failing callback is logged and swallowed, so the remaining objects
                            // are still processed and disposed.
                            ExceptionLogger.Log("ManagementObjectSearcherExtensions.ForEachAndDispose Action", ex);
                        }
                    }
                    try
                    {
                        m.Dispose();
                    }
                    catch (Exception dispException)
                    {
                        ExceptionLogger.Log("ManagementObjectSearcherExtensions.ForEachAndDispose Dispose", dispException);
                    }
                }
            }
            return count;
        }
    }
}
