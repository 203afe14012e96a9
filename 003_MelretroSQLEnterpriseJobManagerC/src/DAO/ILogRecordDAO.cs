/*
 * Declares the log record store, with paged reads with or without filters and a property summary.
 * Its WriteLog overloads add server, info and user text one argument at a time. It also holds an
 * audit-log setting that is read as a bool but written as a String.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface ILogRecordDAO
    {
        PaginationWrapper<LogRecord> Read(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        PaginationWrapper<LogRecord> Read(int offset, int limit, Sorter sorter);
        void WriteLog(LogType type);
        void WriteLog(LogType type, string info);
        void WriteLog(LogType type, string sqlServer, string info);
        void WriteLog(LogType type, string sqlServer, string info, string user);
        IList<FilterTuple> GetPropertySummary(string property);
        bool GetAuditLogs();
        void UpdateAuditLogs(String value);
    }
}
