using System.Text;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;

namespace Melretro.SQLEnterpriseJobManager.Core.Batches
{
    /// <summary>
    /// Builds the T-SQL batches that the collectors run on a monitored server.
    /// </summary>
    public static class BatchFinder
    {
        /// <summary>
        /// Head of the WMI enumeration batch. {0} = WMI namespace, {1} = WQL query, {2} = one
        /// insert per requested property.
        /// </summary>
        private const string ENUM_WMI_HEAD =
            "set nocount on\n" +
            "declare @hr int, @locator int, @service int, @objSet int, @obj int, @count int, @i int, @p int, @pcount int\n" +
            "declare @name nvarchar(128), @path nvarchar(400), @value nvarchar(4000), @cimType int, @counterType nvarchar(20)\n" +
            "declare @src nvarchar(255), @desc nvarchar(255)\n" +
            "create table #wmiProps (id int identity(1,1), name nvarchar(128))\n" +
            "create table #wmiRows (id int identity(1,1), info nvarchar(4000))\n" +
            "{2}" +
            "select @pcount = count(*) from #wmiProps\n" +
            "select @locator = 0, @service = 0, @objSet = 0, @obj = 0, @count = 0\n" +
            "exec @hr = sp_OACreate 'WbemScripting.SWbemLocator', @locator out\n" +
            "if @hr = 0 exec @hr = sp_OAMethod @locator, 'ConnectServer', @service out, '.', N'{0}'\n" +
            "if @hr = 0 exec @hr = sp_OAMethod @service, 'ExecQuery', @objSet out, N'{1}'\n" +
            "if @hr = 0 exec @hr = sp_OAGetProperty @objSet, 'Count', @count out\n" +
            "if @hr <> 0 goto failed\n";

        /// <summary>
        /// Body of the WMI enumeration batch: one "ObjectInfoAsOf:: time" row starts each object,
        /// then one "Name:CimType: Value" row per property, prefixed with "CounterType:n:" when
        /// the property has a CounterType qualifier (BaseWMIEnumCollector.CommandComplete reads
        /// them). A property that cannot be read gives an empty value.
        /// </summary>
        private const string ENUM_WMI_BODY =
            "set @i = 0\n" +
            "while @i < @count\n" +
            "begin\n" +
            "    exec @hr = sp_OAMethod @objSet, 'ItemIndex', @obj out, @i\n" +
            "    if @hr <> 0 goto failed\n" +
            "    insert #wmiRows(info) values (N'ObjectInfoAsOf:: ' + convert(nvarchar(30), getdate(), 121))\n" +
            "    set @p = 1\n" +
            "    while @p <= @pcount\n" +
            "    begin\n" +
            "        select @name = name from #wmiProps where id = @p\n" +
            "        select @value = null, @cimType = null, @counterType = null\n" +
            "        set @path = N'Properties_.Item(\"' + @name + N'\").Value'\n" +
            "        exec @hr = sp_OAGetProperty @obj, @path, @value out\n" +
            "        set @path = N'Properties_.Item(\"' + @name + N'\").CIMType'\n" +
            "        exec @hr = sp_OAGetProperty @obj, @path, @cimType out\n" +
            "        set @path = N'Properties_.Item(\"' + @name + N'\").Qualifiers_.Item(\"CounterType\").Value'\n" +
            "        exec @hr = sp_OAGetProperty @obj, @path, @counterType out\n" +
            "        insert #wmiRows(info) values (case when @counterType is null then N'' else N'CounterType:' + @counterType + N':' end\n" +
            "            + @name + N':' + isnull(convert(nvarchar(10), @cimType), N'') + N': ' + isnull(@value, N''))\n" +
            "        set @p = @p + 1\n" +
            "    end\n" +
            "    exec sp_OADestroy @obj\n" +
            "    set @obj = 0\n" +
            "    set @i = @i + 1\n" +
            "end\n" +
            "goto done\n" +
            "failed:\n" +
            "exec sp_OAGetErrorInfo null, @src out, @desc out\n" +
            "raiserror('WMI enumeration failed (0x%x): %s', 16, 1, @hr, @desc)\n" +
            "done:\n" +
            "if @obj <> 0 exec sp_OADestroy @obj\n" +
            "if @objSet <> 0 exec sp_OADestroy @objSet\n" +
            "if @service <> 0 exec sp_OADestroy @service\n" +
            "if @locator <> 0 exec sp_OADestroy @locator\n" +
            "select info from #wmiRows order by id\n" +
            "drop table #wmiRows\n" +
            "drop table #wmiProps\n";

        /// <summary>
        /// Batch that enumerates one WMI class on the server's own host through OLE Automation
        /// (sp_OACreate on WbemScripting.SWbemLocator) and returns one text row per value. It uses
        /// only T-SQL that every supported version runs (no TRY/CATCH, no max types), so the text is
        /// the same for every version. A failure to connect, query or enumerate raises error 16.
        /// </summary>
        public static string GetEnumWMI(SqlServerVersion version, string wmiNamespace, string wmiClassName, string[] wmiProperties)
        {
            var props = new StringBuilder(256);
            var inserts = new StringBuilder(256);
            if (wmiProperties != null)
            {
                foreach (var prop in wmiProperties)
                {
                    if (string.IsNullOrEmpty(prop))
                        continue;

                    if (props.Length > 0)
                        props.Append(", ");
                    props.Append(prop);
                    inserts.AppendFormat("insert #wmiProps(name) values (N'{0}')\n", Quote(prop));
                }
            }

            var wql = "select " + props + " from " + wmiClassName;
            return string.Format(ENUM_WMI_HEAD, Quote(wmiNamespace), Quote(wql), inserts) + ENUM_WMI_BODY;
        }

        /// <summary>
        /// Doubles single quotes so the text stays inside an N'...' literal.
        /// </summary>
        private static string Quote(string text)
        {
            return (text ?? string.Empty).Replace("'", "''");
        }
    }
}
