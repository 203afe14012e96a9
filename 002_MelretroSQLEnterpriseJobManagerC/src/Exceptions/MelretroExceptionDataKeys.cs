/*
 * Defines numeric error codes in ranges that do not overlap: common codes run from zero up to
 * 10000, and core codes start just above that at 10001 and are capped at 20000.
 */
using System.ComponentModel;

namespace Melretro.SQLEnterpriseJobManager.Common.Exceptions
{
    /// <summary>
    /// OK is zero, the default value of any enum field, so an unset CommonErrorCode reads as
    /// success.
    /// </summary>
    public enum CommonErrorCode
    {
        OK = 0,

        // Data sources numbering is defined in the following range:
        // 10,000 and up
        [Description("This is the maximum error code to ever use within common")]
        MaxErrorCode = 10000
    }

    /// <summary>
    /// Core codes are grouped by gaps: connection, instance and repository failures run from 10001
    /// to 10027, licensing starts at 10100 and database lookup at 10200.
    /// </summary>
    public enum CoreErrorCode
    {
        GeneralError = 10001,
        DestinationNetworkUnreachable = 10002,
        HostUnreachable = 10003,
        InstanceAlreadyExists = 10004,
        SqlServerConnectionFailure = 10005,
        SqlServerVersionReadFailure = 10006,
        SqlVersionNotSupported = 10007,
        SqlServerAuthFailure = 10008,
        SqlServerException = 10009,
        FailedToFindInstance = 10010,
        InstanceHasAlreadyBeenRemoved = 10011,
        InstanceIsNotRegistered = 10012,
        RepositoryConnectionPending = 10013,
        RepositoryIncorrect = 10014,
        RepositoryIncompatibleVersion = 10015,
        RepositoryConnectionTimeout = 10016,
        RepositoryNetworkUnreachable = 10017,
        RepositoryHostUnreachable = 10018,
        RepositoryUnknown = 10019,
        RepositoryNotConfigured = 10020,
        RepositoryAuthFailure = 10021,
        RepositoryMaintenanceRunning = 10022,
        RepositoryUnknownStatus = 10023,
        FailedToFindInstanceView = 10024,
        NoSysAdminPrivilegesForAdd = 10025,
        InvalidSysAdminRole = 10026,
        RepositoryConnectionFailure = 10027,

        ExpiredLicense = 10100,
        LicenseCountExceeded = 10101,

        FailedToFindDatabase = 10200,

        /// <summary>
        /// Upper bound of the core range, in the same way that CommonErrorCode caps its range at
        /// 10000.
        /// </summary>
        MaxErrorCode = 20000
    }
}
