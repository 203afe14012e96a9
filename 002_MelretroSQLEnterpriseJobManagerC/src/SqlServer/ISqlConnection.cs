/*
 * Wraps a SQL Server connection behind an interface. Callers open it, create commands, read its
 * state and start transactions through it, then dispose it when done.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
    public interface ISqlConnection : IDisposable
    {
        void Open();
        void Close();

        SqlCommand CreateCommand();
        SqlCommand CreateCommand(string tsql);

        ConnectionState GetState();
        string GetDataSource();
        string GetDatabase();
        string GetServerVersion();

        SqlTransaction GetTransaction();
        SqlTransaction GetTransaction(string transactionName);
    }
}
