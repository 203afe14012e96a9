/*
 * Holds one server's hardware and operating-system configuration row, filled by name from a
 * SqlDataReader and turned back into SqlParameter values for a command. Every property is a value
 * type or a string, so the shallow Clone yields a copy whose fields can change without touching
 * the original. Equality is keyed on ID and ServerID, and hashing on ID alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using static Melretro.SQLEnterpriseJobManager.Common.Helpers.SqlServerHelper;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
    [Serializable]
    internal class SQLServerConfiguration : ICloneable
    {
        public int ID { get; set; }
        public int ServerID { get; set; }
        public string Manufacturer { get; set; }
        public string Os { get; set; }
        public string OsVersion { get; set; }
        public short SpMajorVersion { get; set; }
        public short SpMinorVersion { get; set; }
        public string Model { get; set; }
        public bool IsVirtual { get; set; }
        public int PhysicalCores { get; set; }
        public int LogicalCores { get; set; }
        public long TotalPhysicalMemory { get; set; }
        public double UtcOffset { get; set; }
        public string CpuSpeedsMhz { get; set; }
        public string CpuName { get; set; }
        public bool Clustered { get; set; }

        public SQLServerConfiguration()
        {
        }

        /// <summary>
        /// Expects the reader to be on a current row whose column names match these strings; how a
        /// missing or DBNull column is handled depends on ReadColumn.
        /// </summary>
        public SQLServerConfiguration(SqlDataReader r)
        {
            ID = r.ReadColumn<int>("server_configuration_id");
            ServerID = r.ReadColumn<int>("server_id");
            Manufacturer = r.ReadColumn<string>("manufacturer");
            Os = r.ReadColumn<string>("os");
            OsVersion = r.ReadColumn<string>("os_version");
            SpMajorVersion = r.ReadColumn<short>("sp_major_version");
            SpMinorVersion = r.ReadColumn<short>("sp_minor_version");
            Model = r.ReadColumn<string>("model");
            IsVirtual = r.ReadColumn<bool>("is_virtual");
            PhysicalCores = r.ReadColumn<int>("physical_cores");
            LogicalCores = r.ReadColumn<int>("logical_cores");
            TotalPhysicalMemory = r.ReadColumn<long>("total_physical_memory");
            UtcOffset = r.ReadColumn<double>("utc_offset");
            CpuSpeedsMhz = r.ReadColumn<string>("cpu_speeds_mhz");
            CpuName = r.ReadColumn<string>("cpu_name");
            Clustered = r.ReadColumn<bool>("clustered");
        }

        /// <summary>
        /// MemberwiseClone copies each property value; strings are immutable, so no field of the
        /// clone is shared in a way that edits could leak back.
        /// </summary>
        public object Clone()
        {
            var cl = this.MemberwiseClone() as SQLServerConfiguration;
            return cl;
        }

        /// <summary>
        /// Hashing on ID alone stays consistent with Equals, because two equal objects must share
        /// an ID; objects with the same ID but different ServerID collide in hash but compare
        /// unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        /// <summary>
        /// A null or non-configuration argument falls back to object reference equality through
        /// base.Equals.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var cfg = obj as SQLServerConfiguration;
            if (cfg == null)
                return base.Equals(obj);

            return this.ServerID.Equals(cfg.ServerID) && this.ID.Equals(cfg.ID);
        }

        /// <summary>
        /// Appends one extra parameter after the fifteen built below; a null argument adds nothing
        /// and yields the plain list.
        /// </summary>
        public List<SqlParameter> GetSqlParameters(SqlParameter p)
        {
            var retval = GetSqlParameters();
            if (p != null)
                retval.Add(p);
            return retval;
        }

        /// <summary>
        /// Builds fifteen parameters, one per column except the configuration ID. The four
        /// 128-length text values become "" when null or empty and are trimmed otherwise.
        /// CpuSpeedsMhz and CpuName skip that step and use size -1, so a null reaches NewParameter
        /// unchanged. UtcOffset is a double but is sent as Decimal.
        /// </summary>
        public List<SqlParameter> GetSqlParameters()
        {
            return new List<SqlParameter> {
                    NewParameter("@server_id", SqlDbType.Int, this.ServerID),
                    NewParameter("@manufacturer", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(this.Manufacturer) ? "" : this.Manufacturer.Trim()),
                    NewParameter("@os", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(this.Os) ? "" : this.Os.Trim()),
                    NewParameter("@os_version", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(this.OsVersion) ? "" : this.OsVersion.Trim()),
                    NewParameter("@sp_major_version", SqlDbType.SmallInt, this.SpMajorVersion),
                    NewParameter("@sp_minor_version", SqlDbType.SmallInt, this.SpMinorVersion),
                    NewParameter("@model", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(this.Model) ? "" : this.Model.Trim()),
                    NewParameter("@is_virtual", SqlDbType.Bit, this.IsVirtual),
                    NewParameter("@physical_cores", SqlDbType.Int, this.PhysicalCores),
                    NewParameter("@logical_cores", SqlDbType.Int, this.LogicalCores),
                    NewParameter("@total_physical_memory", SqlDbType.BigInt, this.TotalPhysicalMemory),
                    NewParameter("@utc_offset", SqlDbType.Decimal, this.UtcOffset),
                    NewParameter("@cpu_speeds_mhz", SqlDbType.NVarChar, -1, this.CpuSpeedsMhz),
                    NewParameter("@cpu_name", SqlDbType.NVarChar, -1, this.CpuName),
                    NewParameter("@clustered", SqlDbType.Bit, this.Clustered),
               };
        }
    }
}
