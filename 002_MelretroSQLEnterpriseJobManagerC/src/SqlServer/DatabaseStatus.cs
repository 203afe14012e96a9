/*
 * Maps a SQL Server database status bitmask onto a Flags enum, so that several states can be held
 * and tested in one value. Members named UndocumentedN keep the remaining bits named.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
    [Flags]
    public enum DatabaseStatus
    {
        /// <summary>
        /// Online is zero, meaning no bit is set. HasFlag(Online) is true for any value, so test
        /// for it by equality.
        /// </summary>
        Online = 0,

        AutoClose = 1,
        /// <summary>
        /// UndocumentedN sits on the Nth bit counting from one. For example, 0x2000 is the 14th
        /// bit, Undocumented14.
        /// </summary>
        Undocumented2 = 2,
        SelectInto_BulkCopy = 4,
        TruncateLogOnCheckPoint = 8,
        TornPageDetection = 0x10,
        Loading = 0x20,
        RecoveryPending = 0x40,
        Recovering = 0x80,
        Suspect = 0x100,
        Offline = 0x200,
        ReadOnly = 0x400,
        DboUseOnly = 0x800,
        SingleUser = 0x1000,
        Undocumented14 = 0x2000,
        Undocumented15 = 0x4000,
        EmergencyMode = 0x8000,
        Undocumented17 = 0x10000,
        Undocumented18 = 0x20000,
        Undocumented19 = 0x40000,
        Undocumented20 = 0x80000,
        Undocumented21 = 0x100000,
        Standby = 0x200000,
        AutoShrink = 0x400000,
        Undocumented24 = 0x800000,
        Undocumented25 = 0x1000000,
        Undocumented26 = 0x2000000,
        Undocumented27 = 0x4000000,
        Undocumented28 = 0x8000000,
        Undocumented29 = 0x10000000,
        Undocumented30 = 0x20000000,
        CleanlyShutdown = 0x40000000,
    }
}
