/*
 * Stores, lists, loads and deletes named filter sets in SQL Server, each keyed by a filter name
 * and the page it is saved for. Each call that reaches the database opens its own connection from
 * the constructor's connection info, builds parameters through a local delegate, runs one stored
 * procedure and disposes the connection before returning. A filter set is a list of
 * FilterProperty: it is written as XML by DataContractSerializer on save and read back from an XML
 * column on load. Failures are rethrown as DAOException with the original message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System.Xml;
using System.IO;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class FilteredViewDAO : IFilteredViewDAO
    {
        /// <summary>
        /// Handed to SqlServerHelper.OpenConnection on every call; no connection is kept between
        /// calls.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        public FilteredViewDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }
        public IList<string> GetFilterNames(string supportedFor)
        {
            IList<string> titles = new List<string>();
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                // A positive size picks the NewParameter overload that fixes the length, as for
                // the 256-character nvarchar names. Size 0 picks the overload with no length,
                // which the XML parameter relies on.
                Action<string, SqlDbType, int, object> AddParams = delegate (string name, SqlDbType paramType, int size, object value)
                                                                    {
                                                                        dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) :
                                                                                                      SqlServerHelper.NewParameter(name, paramType, value)); };
                // This procedure takes the page as @Page_Name, while the others take it as
                // @pagename.
                AddParams("@Page_Name", SqlDbType.NVarChar, 256, supportedFor);
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetFilterNames", dbParams.ToArray()))
                    {
                        while (reader.Read())
                        {
                            // Adds one name per row from filter_name. No rows gives an empty list,
                            // not null.
                            titles.Add(SqlDataReaderExtensions.ReadColumn<string>(reader, "filter_name"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Keeps the caught exception as the inner one, so the underlying SQL or connection
                // error stays reachable.
                throw new DAOException(ex.Message, ex);
            }

            return titles;
        }

        /// <summary>
        /// Saves filterBy under filterName and page through one procedure call. A null filterBy
        /// returns at once, with no database call and no exception.
        /// </summary>
        public void AddUpdateFilterDetails(string filterName, string supportedFor, IList<FilterProperty> filterBy)
        {
            if (filterBy != null)
            {
                try
                {
                    List<SqlParameter> dbParams = new List<SqlParameter>();
                    Action<string, SqlDbType, int, object> AddParams = delegate (string name, SqlDbType paramType, int size, object value)
                                                                        {
                                                                            dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) :
                                                                                                            SqlServerHelper.NewParameter(name, paramType, value));
                                                                        };
                    // Parameters p_AddUpdateFilteredViews
                    // @filtername  nvarchar(256),
                    // @xmldata  xml

                    DataContractSerializer serializer = new DataContractSerializer(filterBy.GetType());
                    string output = "";

                    // The serializer is built for filterBy's runtime type, so that type decides
                    // the root element written. GetAllFilterDetails reads with a serializer built
                    // for List<FilterProperty>.
                    var sb = new System.Text.StringBuilder();
                    using (var sww = new StringWriter(sb))
                    {
                        // Disposing the XmlWriter at the end of this block flushes it into sb
                        // before sb.ToString runs below.
                        using (XmlWriter writer = XmlWriter.Create(sww, new XmlWriterSettings { Indent = true }))
                        {
                            serializer.WriteObject(writer, filterBy);
                        }
                    }
                    output = sb.ToString();

                    using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {

                        AddParams("@filtername", SqlDbType.NVarChar, 256, filterName);
                        // Size 0 sends the whole serialized string with no length limit.
                        AddParams("@xmldata", SqlDbType.Xml, 0, output);
                        AddParams("@pagename", SqlDbType.NVarChar, 256, supportedFor);


                        // Any rows the procedure returns are read through and discarded.
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_AddUpdateFilteredViews", dbParams.ToArray()))
                        {
                            while (reader.Read()) ;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new DAOException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the procedure yields no row. If it yields several rows, each
        /// one is deserialized in turn and the last one wins.
        /// </summary>
        public IList<FilterProperty> GetAllFilterDetails(string filterName, string supportedFor)
        {
            IList<FilterProperty> myList = new List<FilterProperty>();
            IList<FilterProperty> res = new List<FilterProperty>();
            // The stored XML must match the List<FilterProperty> contract for ReadObject to
            // succeed.
            DataContractSerializer serializer = new DataContractSerializer(myList.GetType());

            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                Action<string, SqlDbType, int, object> AddParams = delegate (string name, SqlDbType paramType, int size, object value)
                {
                    dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) :
                                                    SqlServerHelper.NewParameter(name, paramType, value));
                };
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    AddParams("@filtername", SqlDbType.NVarChar, 256, filterName);
                    AddParams("@pagename", SqlDbType.NVarChar, 256, supportedFor);
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetFilterViewDetails", dbParams.ToArray()))
                    {
                        while (reader.Read())
                        {
                            // The XML is taken by position from the first column. A NULL there
                            // makes Value throw, which ends up as a DAOException.
                            SqlXml result = reader.GetSqlXml(0);
                            using (StringReader sr = new StringReader(result.Value))
                            {
                                using (XmlReader xmlreader = XmlReader.Create(sr))
                                {
                                    res = (IList<FilterProperty>)serializer.ReadObject(xmlreader);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message comes from the caught exception, but the inner exception passed on
                // is that exception's own InnerException rather than the caught one.
                throw new DAOException(ex.Message, ex.InnerException);

            }
            return res;
        }

        public void DeleteFilter(string filterName, string supportedFor)
        {
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                        Action<string, SqlDbType, int, object> AddParams = delegate (string name, SqlDbType paramType, int size, object value)
                {
                    dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) :
                                                    SqlServerHelper.NewParameter(name, paramType, value));
                };
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    AddParams("@filtername", SqlDbType.NVarChar, 256, filterName);
                    AddParams("@pagename", SqlDbType.NVarChar, 256, supportedFor);
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_DeleteSavedFilter", dbParams.ToArray()))
                    {
                        // Return Values (should be 1 rs with 1 int value)
                        while (reader.Read())
                        {
                            int rows = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");

                            // Only the first row is looked at; break leaves the loop after
                            // affected_rows is read.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapped the same way as in GetAllFilterDetails.
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }
    }
}
