namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
    using System;
    using System.Data.SqlClient;
    using TracerX;

    /// <summary>
    /// A SQL Server release: the product version number with the release name and service level
    /// taken from a table of known releases, plus edition and platform when read from a server.
    /// Versions are ordered by their version number.
    /// </summary>
    [Serializable]
    public sealed class SqlServerVersion : IComparable<SqlServerVersion>
    {
        #region Release table

        public static readonly SqlServerVersion Unknown = new SqlServerVersion(new Version(0, 0), "Unknown", string.Empty);

        public static readonly SqlServerVersion SQL7 = new SqlServerVersion(new Version(7, 0, 623), "SQL Server 7.0", "RTM");
        public static readonly SqlServerVersion SQL7SP1 = new SqlServerVersion(new Version(7, 0, 699), "SQL Server 7.0", "SP1");
        public static readonly SqlServerVersion SQL7SP2 = new SqlServerVersion(new Version(7, 0, 842), "SQL Server 7.0", "SP2");
        public static readonly SqlServerVersion SQL7SP3 = new SqlServerVersion(new Version(7, 0, 961), "SQL Server 7.0", "SP3");
        public static readonly SqlServerVersion SQL7SP4 = new SqlServerVersion(new Version(7, 0, 1063), "SQL Server 7.0", "SP4");

        public static readonly SqlServerVersion SQL2000 = new SqlServerVersion(new Version(8, 0, 194), "SQL Server 2000", "RTM");
        public static readonly SqlServerVersion SQL2000SP1 = new SqlServerVersion(new Version(8, 0, 384), "SQL Server 2000", "SP1");
        public static readonly SqlServerVersion SQL2000SP2 = new SqlServerVersion(new Version(8, 0, 534), "SQL Server 2000", "SP2");
        public static readonly SqlServerVersion SQL2000SP3 = new SqlServerVersion(new Version(8, 0, 760), "SQL Server 2000", "SP3");
        public static readonly SqlServerVersion SQL2000SP4 = new SqlServerVersion(new Version(8, 0, 2039), "SQL Server 2000", "SP4");

        public static readonly SqlServerVersion SQL2005 = new SqlServerVersion(new Version(9, 0, 1399), "SQL Server 2005", "RTM");
        public static readonly SqlServerVersion SQL2005SP1 = new SqlServerVersion(new Version(9, 0, 2047), "SQL Server 2005", "SP1");
        public static readonly SqlServerVersion SQL2005SP2 = new SqlServerVersion(new Version(9, 0, 3042), "SQL Server 2005", "SP2");
        public static readonly SqlServerVersion SQL2005SP3 = new SqlServerVersion(new Version(9, 0, 4035), "SQL Server 2005", "SP3");
        public static readonly SqlServerVersion SQL2005SP4 = new SqlServerVersion(new Version(9, 0, 5000), "SQL Server 2005", "SP4");

        public static readonly SqlServerVersion SQL2008 = new SqlServerVersion(new Version(10, 0, 1600), "SQL Server 2008", "RTM");
        public static readonly SqlServerVersion SQL2008SP1 = new SqlServerVersion(new Version(10, 0, 2531), "SQL Server 2008", "SP1");
        public static readonly SqlServerVersion SQL2008SP2 = new SqlServerVersion(new Version(10, 0, 4000), "SQL Server 2008", "SP2");
        public static readonly SqlServerVersion SQL2008SP3 = new SqlServerVersion(new Version(10, 0, 5500), "SQL Server 2008", "SP3");
        public static readonly SqlServerVersion SQL2008SP4 = new SqlServerVersion(new Version(10, 0, 6000), "SQL Server 2008", "SP4");

        public static readonly SqlServerVersion SQL2008R2 = new SqlServerVersion(new Version(10, 50, 1600), "SQL Server 2008 R2", "RTM");
        public static readonly SqlServerVersion SQL2008R2SP1 = new SqlServerVersion(new Version(10, 50, 2500), "SQL Server 2008 R2", "SP1");
        public static readonly SqlServerVersion SQL2008R2SP2 = new SqlServerVersion(new Version(10, 50, 4000), "SQL Server 2008 R2", "SP2");
        public static readonly SqlServerVersion SQL2008R2SP3 = new SqlServerVersion(new Version(10, 50, 6000), "SQL Server 2008 R2", "SP3");

        public static readonly SqlServerVersion SQL2012 = new SqlServerVersion(new Version(11, 0, 2100), "SQL Server 2012", "RTM");
        public static readonly SqlServerVersion SQL2012SP1 = new SqlServerVersion(new Version(11, 0, 3000), "SQL Server 2012", "SP1");
        public static readonly SqlServerVersion SQL2012SP2 = new SqlServerVersion(new Version(11, 0, 5058), "SQL Server 2012", "SP2");
        public static readonly SqlServerVersion SQL2012SP3 = new SqlServerVersion(new Version(11, 0, 6020), "SQL Server 2012", "SP3");
        public static readonly SqlServerVersion SQL2012SP4 = new SqlServerVersion(new Version(11, 0, 7001), "SQL Server 2012", "SP4");

        public static readonly SqlServerVersion SQL2014 = new SqlServerVersion(new Version(12, 0, 2000), "SQL Server 2014", "RTM");
        public static readonly SqlServerVersion SQL2014SP1 = new SqlServerVersion(new Version(12, 0, 4100), "SQL Server 2014", "SP1");
        public static readonly SqlServerVersion SQL2014SP2 = new SqlServerVersion(new Version(12, 0, 5000), "SQL Server 2014", "SP2");
        public static readonly SqlServerVersion SQL2014SP3 = new SqlServerVersion(new Version(12, 0, 6024), "SQL Server 2014", "SP3");

        public static readonly SqlServerVersion SQL2016 = new SqlServerVersion(new Version(13, 0, 1601), "SQL Server 2016", "RTM");
        public static readonly SqlServerVersion SQL2016SP1 = new SqlServerVersion(new Version(13, 0, 4001), "SQL Server 2016", "SP1");
        public static readonly SqlServerVersion SQL2016SP2 = new SqlServerVersion(new Version(13, 0, 5026), "SQL Server 2016", "SP2");
        public static readonly SqlServerVersion SQL2016SP3 = new SqlServerVersion(new Version(13, 0, 6300), "SQL Server 2016", "SP3");

        public static readonly SqlServerVersion SQL2017 = new SqlServerVersion(new Version(14, 0, 1000), "SQL Server 2017", "RTM");
        public static readonly SqlServerVersion SQL2019 = new SqlServerVersion(new Version(15, 0, 2000), "SQL Server 2019", "RTM");
        public static readonly SqlServerVersion SQL2022 = new SqlServerVersion(new Version(16, 0, 1000), "SQL Server 2022", "RTM");

        /// <summary>
        /// Every known release, in ascending order.
        /// </summary>
        private static readonly SqlServerVersion[] Releases =
        {
            SQL7, SQL7SP1, SQL7SP2, SQL7SP3, SQL7SP4,
            SQL2000, SQL2000SP1, SQL2000SP2, SQL2000SP3, SQL2000SP4,
            SQL2005, SQL2005SP1, SQL2005SP2, SQL2005SP3, SQL2005SP4,
            SQL2008, SQL2008SP1, SQL2008SP2, SQL2008SP3, SQL2008SP4,
            SQL2008R2, SQL2008R2SP1, SQL2008R2SP2, SQL2008R2SP3,
            SQL2012, SQL2012SP1, SQL2012SP2, SQL2012SP3, SQL2012SP4,
            SQL2014, SQL2014SP1, SQL2014SP2, SQL2014SP3,
            SQL2016, SQL2016SP1, SQL2016SP2, SQL2016SP3,
            SQL2017, SQL2019, SQL2022
        };

        #endregion

        #region Variables, Properties, and Constructors

        readonly Version version;
        readonly string name;
        readonly string serviceLevel;
        readonly string edition;
        readonly string platform;

        private SqlServerVersion(Version version, string name, string serviceLevel)
            : this(version, name, serviceLevel, string.Empty, string.Empty)
        {
        }

        private SqlServerVersion(Version version, string name, string serviceLevel, string edition, string platform)
        {
            this.version = version;
            this.name = name;
            this.serviceLevel = serviceLevel;
            this.edition = edition ?? string.Empty;
            this.platform = platform ?? string.Empty;
        }

        /// <summary>
        /// The product version number, e.g. 10.50.1600.1.
        /// </summary>
        public Version Version
        {
            get { return version; }
        }

        /// <summary>
        /// The release name, e.g. "SQL Server 2008 R2".
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// The service level, e.g. "RTM" or "SP2".
        /// </summary>
        public string ServiceLevel
        {
            get { return serviceLevel; }
        }

        /// <summary>
        /// The edition as reported by the server, e.g. "Enterprise Edition (64-bit)"; empty when not read from a server.
        /// </summary>
        public string Edition
        {
            get { return edition; }
        }

        /// <summary>
        /// The operating system part of @@VERSION, e.g. "Windows NT 5.2 (Build 3790: Service Pack 2)"; empty when unknown.
        /// </summary>
        public string Platform
        {
            get { return platform; }
        }

        #endregion

        #region Factory methods

        /// <summary>
        /// Gives the release of a version number: the known release of the same major.minor with the
        /// highest build not above the number. Numbers of unknown major.minor keep their number with a
        /// generic name.
        /// </summary>
        public static SqlServerVersion FromVersion(Version v)
        {
            return FromVersion(v, null, string.Empty, string.Empty);
        }

        private static SqlServerVersion FromVersion(Version v, string serviceLevel, string edition, string platform)
        {
            if (v == null || v.Major == 0)
                return Unknown;

            SqlServerVersion release = null;
            foreach (SqlServerVersion r in Releases)
            {
                if (r.version.Major == v.Major && r.version.Minor == v.Minor && r.version <= v)
                    release = r;
            }

            string name;
            if (release != null)
                name = release.name;
            else
            {
                SqlServerVersion same = Array.Find(Releases, r => r.version.Major == v.Major && r.version.Minor == v.Minor);
                name = same != null ? same.name : string.Format("SQL Server {0}.{1}", v.Major, v.Minor);
            }

            if (string.IsNullOrEmpty(serviceLevel))
                serviceLevel = release != null ? release.serviceLevel : string.Empty;

            return new SqlServerVersion(v, name, serviceLevel, edition, platform);
        }

        /// <summary>
        /// Reads the version of the server on an open connection: the version number, and where the
        /// server has SERVERPROPERTY (SQL Server 2000 and later) its product level and edition; the
        /// platform comes from @@VERSION.
        /// </summary>
        /// <returns>false, with version null, when the version cannot be read.</returns>
        public static bool TryRead(ISqlConnection conn, out SqlServerVersion version)
        {
            version = null;
            try
            {
                Version number = new Version(conn.GetServerVersion());
                string level = null;
                string edition = string.Empty;
                string versionText;

                using (SqlCommand cmd = conn.CreateCommand("SELECT @@VERSION"))
                {
                    versionText = cmd.ExecuteScalar() as string;
                }

                if (number.Major >= SQL2000.version.Major)
                {
                    using (SqlCommand cmd = conn.CreateCommand(
                        "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(128), SERVERPROPERTY('ProductLevel')), CONVERT(nvarchar(128), SERVERPROPERTY('Edition'))"))
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0)) number = new Version(dr.GetString(0));
                            if (!dr.IsDBNull(1)) level = dr.GetString(1);
                            if (!dr.IsDBNull(2)) edition = dr.GetString(2);
                        }
                    }
                }

                version = FromVersion(number, level, edition, ParsePlatform(versionText));
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logX, "SqlServerVersion.TryRead Exception:", ex);
                version = null;
                return false;
            }
        }

        /// <summary>
        /// The text after " on " in @@VERSION, e.g. "Windows NT 5.2 (Build 3790: Service Pack 2)".
        /// </summary>
        private static string ParsePlatform(string versionText)
        {
            if (string.IsNullOrEmpty(versionText))
                return string.Empty;

            int index = versionText.LastIndexOf(" on ", StringComparison.Ordinal);
            return index < 0 ? string.Empty : versionText.Substring(index + 4).Trim();
        }

        #endregion

        #region Features

        /// <summary>
        /// Tells whether the product feature can be used with the given SQL Server version. The
        /// repository, job monitoring and SQL Agent job management need SQL Server 2005 or later;
        /// an unknown or missing version supports no feature but Any.
        /// </summary>
        public static bool IsFeatureSupported(ProductFeature feature, SqlServerVersion version)
        {
            if (version == null || version.version.Major == 0)
                return feature == ProductFeature.Any && version != null;

            switch (feature)
            {
                case ProductFeature.Any:
                    return true;
                case ProductFeature.RepositoryDatabase:
                case ProductFeature.MonitorJobs:
                case ProductFeature.SqlServerAgentJobManagement:
                    return version.version.Major >= SQL2005.version.Major;
                default:
                    return false;
            }
        }

        #endregion

        #region Comparison

        public int CompareTo(SqlServerVersion other)
        {
            if (other == null)
                return 1;
            return version.CompareTo(other.version);
        }

        private static int Compare(SqlServerVersion a, SqlServerVersion b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a == null)
                return -1;
            return a.CompareTo(b);
        }

        public static bool operator <(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) < 0; }
        public static bool operator >(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) > 0; }
        public static bool operator <=(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) <= 0; }
        public static bool operator >=(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) >= 0; }

        public override bool Equals(object obj)
        {
            SqlServerVersion other = obj as SqlServerVersion;
            return other != null && version.Equals(other.version);
        }

        public override int GetHashCode()
        {
            return version.GetHashCode();
        }

        /// <summary>
        /// e.g. "SQL Server 2008 R2 RTM (10.50.1600.1)".
        /// </summary>
        public override string ToString()
        {
            if (version.Major == 0)
                return name;
            return string.IsNullOrEmpty(serviceLevel)
                ? string.Format("{0} ({1})", name, version)
                : string.Format("{0} {1} ({2})", name, serviceLevel, version);
        }

        #endregion

        private static Logger logX = Logger.GetLogger("SqlServerVersion");
    }
}
