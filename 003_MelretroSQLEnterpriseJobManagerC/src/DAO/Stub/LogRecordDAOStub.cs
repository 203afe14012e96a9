using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    /// <summary>
    /// Keeps the audit log in StubDataSource.Instance.LogRecords and the IsAuditLogsEnabled value in
    /// StubDataSource.Instance.AuditLogsEnabled, with the rules of LogRecordDAO.
    /// </summary>
    public class LogRecordDAOStub : ILogRecordDAO
    {
        #region ILogRecordDAO Members

        public PaginationWrapper<LogRecord> Read(int offset, int limit, Sorter sorter)
        {
            return Read(offset, limit, sorter, null);
        }

        /// <summary>
        /// The total is taken after filtering but before paging. A "logdate" filter whose first
        /// value is "true" keeps the records of the days in its key "MM/dd/yyyy|MM/dd/yyyy".
        /// </summary>
        public PaginationWrapper<LogRecord> Read(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            IList<LogRecord> records = StubDataSource.Instance.LogRecords.ToList();

            if (filterBy != null)
            {
                foreach (FilterProperty filterProperty in filterBy)
                {
                    if (filterProperty.Property.ToLower() == "logdate")
                    {
                        if (filterProperty.Values[0].Value == "true")
                        {
                            string[] dates = filterProperty.Values[0].Key.Split('|');
                            DateTime from = DateTime.ParseExact(dates[0], "MM/dd/yyyy", CultureInfo.InvariantCulture);
                            DateTime to = DateTime.ParseExact(dates[1], "MM/dd/yyyy", CultureInfo.InvariantCulture);
                            records = records.Where(r => r.EventTime.Value.Date >= from && r.EventTime.Value.Date <= to).ToList();
                        }
                    }
                    else
                    {
                        records = StubUtils.Instance.FilterList(records, filterProperty);
                    }
                }
            }

            int count = records.Count;

            if (sorter != null)
            {
                records = SortHelper.Instance.SortList(records, sorter);
            }

            // A negative offset or limit turns paging off, as in the other stubs.
            if (offset >= 0 && limit >= 0)
            {
                records = records.Skip(offset).Take(limit).ToList();
            }

            return new PaginationWrapper<LogRecord>(records, count);
        }

        public void WriteLog(LogType type)
        {
            WriteLog(type, "", "");
        }

        public void WriteLog(LogType type, string info)
        {
            WriteLog(type, "", info);
        }

        /// <summary>
        /// Server startup and stop entries get an empty user; every other type gets the Windows
        /// account name of the running process.
        /// </summary>
        public void WriteLog(LogType type, string sqlServer, string info)
        {
            string user = "";
            if (type != LogType.ServerStartup && type != LogType.ServerStop)
                user = WindowsIdentity.GetCurrent().Name;
            WriteLog(type, sqlServer, info, user);
        }

        /// <summary>
        /// Unknown entries are dropped, and so is every entry written without a caller from
        /// SjmResources on the stack. An info text containing "Audit Logs" is always kept; any other
        /// entry only while the flag holds 'true'.
        /// </summary>
        public void WriteLog(LogType type, string sqlServer, string info, string user)
        {
            if (type == LogType.Unknown)
                return;
            try
            {
                bool isAZEnabled = new StackTrace().GetFrames().Any(frame => frame.GetMethod().ReflectedType.FullName.Contains("SjmResources"));
                if (!isAZEnabled)
                    return;

                // The flag is compared as SQL Server compares it, without regard to case.
                if (info.Contains("Audit Logs") || "true".Equals(StubDataSource.Instance.AuditLogsEnabled, StringComparison.OrdinalIgnoreCase))
                {
                    IList<LogRecord> records = StubDataSource.Instance.LogRecords;
                    records.Add(new LogRecord
                    {
                        LogId = records.Count + 1,
                        EventTime = DateTime.UtcNow,
                        LogType = type.ToString(),
                        LogUser = user ?? "",
                        LogSqlServer = sqlServer ?? "",
                        LogInfo = info ?? ""
                    });
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// One tuple for each distinct non-null value of the named LogRecord property.
        /// </summary>
        public IList<FilterTuple> GetPropertySummary(string property)
        {
            if (String.IsNullOrEmpty(property))
            {
                throw new DAOException(Messages.FilterInvalidProperty);
            }

            PropertyInfo info = typeof(LogRecord).GetProperty(StringHelper.Instance.FirstCharToUpper(property));
            if (info == null)
            {
                return new List<FilterTuple>();
            }

            return StubDataSource.Instance.LogRecords.Select(r => info.GetValue(r, null)).Where(v => v != null).Distinct()
                                 .Select(v => new FilterTuple(v.ToString(), v.ToString())).ToList();
        }

        /// <summary>
        /// No stored value reads as false; a value other than true or false throws FormatException.
        /// </summary>
        public bool GetAuditLogs()
        {
            return Convert.ToBoolean(StubDataSource.Instance.AuditLogsEnabled);
        }

        public void UpdateAuditLogs(string value)
        {
            StubDataSource.Instance.AuditLogsEnabled = value;
        }

        #endregion
    }
}
