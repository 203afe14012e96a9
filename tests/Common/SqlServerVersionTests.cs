/*
 * Checks SqlServerVersion as the gate for what an instance may do. FromVersion maps a build number
 * to a release name and service level, and the comparison operators order versions by number, with
 * Unknown lowest. IsFeatureSupported requires major version 9 or later for job monitoring, job
 * management and the repository, and IsSqlServerSupported explains a rejection in its out message.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Common
{
    /// <summary>
    /// The version read from an instance decides whether it can be monitored or host the repository.
    /// </summary>
    public class SqlServerVersionTests
    {
        [Theory]
        [InlineData("10.50.1600.1", "SQL Server 2008 R2", "RTM", "SQL Server 2008 R2 RTM (10.50.1600.1)")]
        [InlineData("10.0.5500.0", "SQL Server 2008", "SP3", "SQL Server 2008 SP3 (10.0.5500.0)")]
        [InlineData("8.0.800", "SQL Server 2000", "SP3", "SQL Server 2000 SP3 (8.0.800)")]
        [InlineData("13.0.4001.0", "SQL Server 2016", "SP1", "SQL Server 2016 SP1 (13.0.4001.0)")]
        public void FromVersionNamesTheRelease(string number, string name, string level, string text)
        {
            // ToString joins the name and service level and puts the full build number in
            // parentheses; 10.0 and 10.50 give different release names, so the minor number counts
            // as well as the major one.
            SqlServerVersion version = SqlServerVersion.FromVersion(new Version(number));

            Assert.Equal(name, version.Name);
            Assert.Equal(level, version.ServiceLevel);
            Assert.Equal(text, version.ToString());
        }

        [Fact]
        public void VersionsAreOrderedByNumber()
        {
            // Build 8.0.534 sorts between the SQL2000 and SQL2000SP3 constants, so comparisons use
            // the whole build number, not just the release.
            SqlServerVersion sql2000Sp2 = SqlServerVersion.FromVersion(new Version(8, 0, 534));

            Assert.True(SqlServerVersion.Unknown < SqlServerVersion.SQL7);
            Assert.True(SqlServerVersion.SQL7 < SqlServerVersion.SQL2000);
            Assert.True(sql2000Sp2 >= SqlServerVersion.SQL2000 && sql2000Sp2 < SqlServerVersion.SQL2000SP3);
            // A major version 9 build is not below SQL2000SP3, so a higher major number outranks
            // any version 8 service level.
            Assert.False(SqlServerVersion.FromVersion(new Version(9, 0, 1399)) < SqlServerVersion.SQL2000SP3);
        }

        [Fact]
        public void JobFeaturesNeedSql2005OrLater()
        {
            SqlServerVersion sql2000 = SqlServerVersion.FromVersion(new Version(8, 0, 2039));
            SqlServerVersion sql2005 = SqlServerVersion.FromVersion(new Version(9, 0, 1399));
            SqlServerVersion sql2019 = SqlServerVersion.FromVersion(new Version(15, 0, 4000));

            // All three features share one threshold: false for build 8.0.2039, true for 9.0.1399
            // and 15.0.4000.
            foreach (ProductFeature feature in new[] { ProductFeature.MonitorJobs, ProductFeature.SqlServerAgentJobManagement, ProductFeature.RepositoryDatabase })
            {
                Assert.False(SqlServerVersion.IsFeatureSupported(feature, sql2000));
                Assert.True(SqlServerVersion.IsFeatureSupported(feature, sql2005));
                Assert.True(SqlServerVersion.IsFeatureSupported(feature, sql2019));
                Assert.False(SqlServerVersion.IsFeatureSupported(feature, SqlServerVersion.Unknown));
                // A null version is answered with false instead of an exception.
                Assert.False(SqlServerVersion.IsFeatureSupported(feature, null));
            }
        }

        [Fact]
        public void IsSqlServerSupportedRejectsVersionsBeforeSql7()
        {
            string message;

            Assert.False(SqlServerHelper.IsSqlServerSupported(SqlServerVersion.Unknown, out message));
            Assert.Contains("not supported", message);
            Assert.True(SqlServerHelper.IsSqlServerSupported(SqlServerVersion.FromVersion(new Version(11, 0, 2100)), out message));
            // On success the message is empty rather than null.
            Assert.Equal(string.Empty, message);
        }
    }
}
