/*
 * Exercises the helpers that connections to a monitored instance go through. BuildConnectionString
 * is parsed back with SqlConnectionStringBuilder, so the checks see the real keyword values. The
 * tests also cover how local instance names become a machine name, how names are split and joined,
 * that embedded scripts load, and how ConvertHelper parses counts.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Scripts;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Common
{
    /// <summary>
    /// Connection strings, instance names and scripts every connection to a monitored instance uses.
    /// </summary>
    public class SqlServerHelperTests
    {
        [Fact]
        public void ConnectionStringCarriesTheSecurityModel()
        {
            // The password holds a quote and a semicolon, so reading it back intact at the end
            // only works if the built string escapes the value.
            var user = new SqlServerConnectionInfo(@"SRV\INST", "msdb", SqlServerSecurityModel.User, "sa", "it's;x");
            var integrated = new SqlServerConnectionInfo(@"SRV\INST", "master", SqlServerSecurityModel.Integrated, "", "");

            var u = new SqlConnectionStringBuilder(SqlServerHelper.BuildConnectionString(user));
            var i = new SqlConnectionStringBuilder(SqlServerHelper.BuildConnectionString(integrated));

            Assert.Equal(@"SRV\INST", u.DataSource);
            Assert.Equal("msdb", u.InitialCatalog);
            Assert.False(u.IntegratedSecurity);
            Assert.Equal("sa", u.UserID);
            Assert.Equal("it's;x", u.Password);
            Assert.True(i.IntegratedSecurity);
            Assert.Equal("", i.UserID);
        }

        [Theory]
        [InlineData(@"localhost\SQL2016", @"{0}\SQL2016")]
        [InlineData(@"(local)", @"{0}")]
        [InlineData(@".\INST", @"{0}\INST")]
        [InlineData(@"SRV01\INST", @"SRV01\INST")]
        public void LocalNamesAreNormalisedToTheMachineName(string name, string expected)
        {
            // Each expected value is a pattern. Its {0} is the local machine name for the
            // one-argument call and HOST when a machine name is passed, so localhost, (local) and
            // . all map to it, while a remote name passes through unchanged.
            Assert.Equal(string.Format(expected, Environment.MachineName), SqlServerHelper.NormalizeSqlServerInstanceName(name));
            Assert.Equal(string.Format(expected, "HOST"), SqlServerHelper.NormalizeSqlServerInstanceName(name, "HOST"));
        }

        [Fact]
        public void InstanceNamesSplitIntoHostAndInstance()
        {
            Assert.Equal("SRV", SqlServerHelper.GetHostName(@"SRV\INST"));
            Assert.Equal("INST", SqlServerHelper.GetInstanceName(@"SRV\INST"));
            Assert.Equal("", SqlServerHelper.GetInstanceName("SRV"));
            // Both parts are trimmed before being joined with a backslash.
            Assert.Equal(@"SRV\INST", SqlServerHelper.GetSqlServerName(" SRV ", " INST "));
            // Each doubled single quote turns back into one.
            Assert.Equal("O'Brien", "O''Brien".ReverseEscapeQuotes());
        }

        [Theory]
        [InlineData("GetClusterNodes")]
        [InlineData("IsOleEnabled")]
        [InlineData("IsSysAdmin")]
        public void ScriptsAreEmbeddedAndSurviveStringFormat(string name)
        {
            string script = ScriptsReader.GetScript(name);

            Assert.Contains("SELECT", script);
            // string.Format with no arguments throws on a lone brace and halves doubled ones, so
            // equality means the script text holds no braces at all.
            Assert.Equal(script, string.Format(script));
        }

        [Fact]
        public void ConvertHelperAcceptsOnlyNonNegativeIntegers()
        {
            ConvertHelper convert = ConvertHelper.Instance;

            // Empty text gives the default, which is 0 when no default is passed; null with a
            // default of 100 gives 100.
            Assert.Equal(0, convert.ConvertStringToPositiveInteger(""));
            Assert.Equal(100, convert.ConvertStringToPositiveInteger(null, 100));
            Assert.Equal(25, convert.ConvertStringToPositiveInteger("25", 100));
            Assert.Null(convert.ConvertStringToOptionalPositiveInteger(""));
            // A negative number is rejected with ArgumentException, while text that is not a
            // number surfaces as FormatException from the optional variant.
            Assert.Throws<ArgumentException>(() => convert.ConvertStringToPositiveInteger("-1"));
            Assert.Throws<FormatException>(() => convert.ConvertStringToOptionalPositiveInteger("abc"));
        }
    }
}
