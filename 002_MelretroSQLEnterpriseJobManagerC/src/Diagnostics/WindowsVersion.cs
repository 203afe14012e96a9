/*
 * Works out the running Windows product name and edition once, in the static constructor, by
 * calling Win32 through P/Invoke and walking a nested switch on major version, minor version,
 * product type and suite bits. GetVersionEx supplies the version numbers and masks.
 * GetSystemMetrics and GetSystemInfo refine the 5.x results, and for 6.x GetProductInfo yields a
 * ProductType that GetProductName turns into edition text. The results are cached in readonly
 * static fields read by Name and Edition, while Version and ServicePack read Environment.OSVersion
 * directly on every access. Any case the switches do not recognise leaves the cached strings
 * empty.
 */
using System.Diagnostics;
using System.IO;


namespace Melretro.SQLEnterpriseJobManager.Common.Diagnostics
{
    public static class WindowsVersion
    {
        /// <summary>
        /// Edition codes received through GetProductInfo's out parameter. The enum is int-backed to
        /// match that native value. Codes not listed here reach GetProductName's default branch and
        /// become an empty string.
        /// </summary>
        private enum ProductType
        {
            PRODUCT_UNDEFINED = 0x00000000,
            PRODUCT_ULTIMATE = 0x00000001,
            PRODUCT_HOME_BASIC = 0x00000002,
            PRODUCT_HOME_PREMIUM = 0x00000003,
            PRODUCT_ENTERPRISE = 0x00000004,
            PRODUCT_HOME_BASIC_N = 0x00000005,
            PRODUCT_BUSINESS = 0x00000006,
            PRODUCT_STANDARD_SERVER = 0x00000007,
            PRODUCT_DATACENTER_SERVER = 0x00000008,
            PRODUCT_SMALLBUSINESS_SERVER = 0x00000009,
            PRODUCT_ENTERPRISE_SERVER = 0x0000000A,
            PRODUCT_STARTER = 0x0000000B,
            PRODUCT_DATACENTER_SERVER_CORE = 0x0000000C,
            PRODUCT_STANDARD_SERVER_CORE = 0x0000000D,
            PRODUCT_ENTERPRISE_SERVER_CORE = 0x0000000E,
            PRODUCT_ENTERPRISE_SERVER_IA64 = 0x0000000F,
            PRODUCT_BUSINESS_N = 0x00000010,
            PRODUCT_WEB_SERVER = 0x00000011,
            PRODUCT_CLUSTER_SERVER = 0x00000012,
            PRODUCT_HOME_SERVER = 0x00000013,
            PRODUCT_STORAGE_EXPRESS_SERVER = 0x00000014,
            PRODUCT_STORAGE_STANDARD_SERVER = 0x00000015,
            PRODUCT_STORAGE_WORKGROUP_SERVER = 0x00000016,
            PRODUCT_STORAGE_ENTERPRISE_SERVER = 0x00000017,
            PRODUCT_SERVER_FOR_SMALLBUSINESS = 0x00000018,
            PRODUCT_SMALLBUSINESS_SERVER_PREMIUM = 0x00000019,
            PRODUCT_HOME_PREMIUM_N = 0x0000001A,
            PRODUCT_ENTERPRISE_N = 0x0000001B,
            PRODUCT_ULTIMATE_N = 0x0000001C,
            PRODUCT_WEB_SERVER_CORE = 0x0000001D,
            PRODUCT_MEDIUMBUSINESS_SERVER_MANAGEMENT = 0x0000001E,
            PRODUCT_MEDIUMBUSINESS_SERVER_SECURITY = 0x0000001F,
            PRODUCT_MEDIUMBUSINESS_SERVER_MESSAGING = 0x00000020,
            PRODUCT_SERVER_FOUNDATION = 0x00000021,
            PRODUCT_SERVER_FOR_SMALLBUSINESS_V = 0x00000023,
            PRODUCT_STANDARD_SERVER_V = 0x00000024,
            PRODUCT_DATACENTER_SERVER_V = 0x00000025,
            PRODUCT_ENTERPRISE_SERVER_V = 0x00000026,
            PRODUCT_DATACENTER_SERVER_CORE_V = 0x00000027,
            PRODUCT_STANDARD_SERVER_CORE_V = 0x00000028,
            PRODUCT_ENTERPRISE_SERVER_CORE_V = 0x00000029,
            PRODUCT_HYPERV = 0x0000002A,
        }

        /// <summary>
        /// Managed mirror of the Win32 OSVERSIONINFOEX structure. It is laid out sequentially by
        /// default, so field order and widths must match the native layout for GetVersionEx to fill
        /// it correctly.
        /// </summary>
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// ByValTStr with SizeConst 128 marshals the service-pack text as a fixed inline
            /// character buffer. That buffer counts towards the size that Marshal.SizeOf reports
            /// for the struct.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,
                SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Compared against SYSTEM_INFO's processor architecture field to choose the Itanium or x64
        /// wording in the 5.2 and 6.0 branches.
        /// </summary>
        const int PROCESSOR_ARCHITECTURE_INTEL = 0;
        const int PROCESSOR_ARCHITECTURE_IA64 = 6;
        const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        const int PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;

        /// <summary>
        /// Explicit layout reproduces the native union: dwOemId and wProcessorArchitecture both
        /// start at offset 0. The architecture is therefore the low 16 bits of the same four bytes,
        /// and wReserved is the high 16 bits.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        struct _PROCESSOR_INFO_UNION
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal uint dwOemId;

            [System.Runtime.InteropServices.FieldOffset(0)]
            internal ushort wProcessorArchitecture;

            [System.Runtime.InteropServices.FieldOffset(2)]
            internal ushort wReserved;
        }

        /// <summary>
        /// Sequential mirror of Win32 SYSTEM_INFO. The pointer-sized fields use IntPtr and UIntPtr
        /// so the layout follows the process bitness.
        /// </summary>
        private struct SYSTEM_INFO
        {
            internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public uint dwPageSize;
            public System.IntPtr lpMinimumApplicationAddress;
            public System.IntPtr lpMaximumApplicationAddress;
            public System.UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public uint dwProcessorLevel;
            public uint dwProcessorRevision;
        }

        /// <summary>
        /// Indexes passed to GetSystemMetrics. SM_DEBUG is queried on every NT system;
        /// SM_MEDIACENTER, SM_TABLETPC and SM_STARTER only on 5.1, and SM_SERVERR2 only on 5.2
        /// servers.
        /// </summary>
        const int SM_DEBUG = 22;
        const int SM_TABLETPC = 86;
        const int SM_MEDIACENTER = 87;
        const int SM_STARTER = 88;
        const int SM_SERVERR2 = 89;

        /// <summary>
        /// Each bit is tested in wSuiteMask as (mask &amp; bit) == bit, so every test checks one
        /// flag regardless of which other bits are set.
        /// </summary>
        const int VER_SUITE_BLADE = 0x00000400;
        const int VER_SUITE_COMPUTE_SERVER = 0x00004000;
        const int VER_SUITE_DATACENTER = 0x00000080;
        const int VER_SUITE_ENTERPRISE = 0x00000002;
        const int VER_SUITE_EMBEDDEDNT = 0x00000040;
        const int VER_SUITE_PERSONAL = 0x00000200;
        const int VER_SUITE_STORAGE_SERVER = 0x00002000;

        /// <summary>
        /// Compared with wProductType. Each branch that checks these values treats a domain
        /// controller the same as a server.
        /// </summary>
        const int VER_NT_WORKSTATION = 1;
        const int VER_NT_DOMAIN_CONTROLLER = 2;
        const int VER_NT_SERVER = 3;

        /// <summary>
        /// Fills the struct through its out parameter. It is called only in the 5.2 and 6.x
        /// branches, which need the processor architecture.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// When this returns false, the static constructor skips all detection and Name and Edition
        /// stay empty.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// The native int result is marshalled as a four-byte BOOL, so any nonzero metric value
        /// reads as true.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetSystemMetrics(int smIndex);

        /// <summary>
        /// The callers below ignore the Boolean result and pass only the out value on to
        /// GetProductName.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        private static extern bool GetProductInfo(int osMajorVersion, int osMinorVersion, int spMajorVersion,
            int spMinorVersion, out ProductType edition);

        /// <summary>
        /// Assigned once at the end of the static constructor. It is empty when the platform is not
        /// Win32NT, when GetVersionEx fails, or when no case matches the version.
        /// </summary>
        private static readonly string edition;
        private static readonly string name;
        /// <summary>
        /// Set from the SM_DEBUG metric only on Win32NT; on other platforms it keeps its default of
        /// false.
        /// </summary>
        private static readonly bool debug;

        /// <summary>
        /// Two-part reference versions for comparing against Version. Their Build and Revision are
        /// -1, so a running 6.1.7601 compares greater than Seven because -1 sorts below 7601;
        /// Version &gt;= Seven therefore holds for every 6.1 build.
        /// </summary>
        public static readonly System.Version Janus = new System.Version(5, 0);
        public static readonly System.Version Whistler = new System.Version(5, 1);
        public static readonly System.Version Longhorn = new System.Version(6, 0);
        public static readonly System.Version Seven = new System.Version(6, 1);
        public static readonly System.Version Eight = new System.Version(6, 2);

        /// <summary>
        /// Runs once, before the first use of any static member, including Version and ServicePack,
        /// so every native query happens at that moment and its results stay fixed for the process
        /// lifetime. Name and edition text collect in separate builders, which are turned into
        /// strings at the end whichever path was taken.
        /// </summary>
        static WindowsVersion()
        {
            System.Text.StringBuilder ed = new System.Text.StringBuilder();
            System.Text.StringBuilder nm = new System.Text.StringBuilder();

            // Non-NT platforms skip detection entirely, leaving both strings empty and debug
            // false.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();
                // The size must be set before GetVersionEx, because the native call reads it to
                // decide which structure form to fill. The extended form is what provides
                // wSuiteMask and wProductType.
                osVersionInfo.dwOSVersionInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                debug = GetSystemMetrics(SM_DEBUG);

                if (GetVersionEx(ref osVersionInfo))
                {
                    // Only major versions 4, 5 and 6 are handled. Any other major version, such as
                    // 10, falls through with an empty name and edition.
                    switch (osVersionInfo.dwMajorVersion)
                    {
                        case 4:
                            nm.Append("Windows NT 4.0");
                            // A product type other than workstation, server or domain controller
                            // leaves the NT 4.0 edition empty while the name is still set.
                            switch (osVersionInfo.wProductType)
                            {
                                case VER_NT_WORKSTATION:
                                    ed.Append("Workstation");
                                    break;
                                case VER_NT_SERVER:
                                case VER_NT_DOMAIN_CONTROLLER:
                                    ed.Append("Server");
                                    if ((osVersionInfo.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                        ed.Append(" Enterprise Edition");
                                    break;
                            }
                            break;
                        // Within 5.x, the minor version picks the product: 0, 1 and 2 are handled,
                        // and any other minor leaves both strings empty.
                        case 5:
                            switch (osVersionInfo.dwMinorVersion)
                            {
                                case 0:
                                    nm.Append("Windows 2000");
                                    switch (osVersionInfo.wProductType)
                                    {
                                        case VER_NT_WORKSTATION:
                                            ed.Append("Professional");
                                            break;
                                        case VER_NT_SERVER:
                                        case VER_NT_DOMAIN_CONTROLLER:
                                            // Datacenter is tested before Enterprise, so a mask
                                            // carrying both bits yields "Datacenter Server".
                                            if ((osVersionInfo.wSuiteMask & VER_SUITE_DATACENTER) == VER_SUITE_DATACENTER)
                                                ed.Append("Datacenter Server");
                                            else if ((osVersionInfo.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                                ed.Append("Advanced Server");
                                            else
                                                ed.Append("Server");
                                            break;
                                    }
                                    break;
                                case 1:
                                    nm.Append("Windows XP");
                                    // This test stands apart from the else-if chain that follows.
                                    // The chain runs afterwards whatever this test decides, and
                                    // its last branch checks the same bit again.
                                    if((osVersionInfo.wSuiteMask & VER_SUITE_PERSONAL) == VER_SUITE_PERSONAL)
                                        ed.Append("Home Edition");
                                    // The metric checks are exclusive and ordered: Media Center,
                                    // then Tablet PC, then Starter, then the Embedded suite bit.
                                    // Professional is used only when none match and Home is not set.
                                    if (GetSystemMetrics(SM_MEDIACENTER))
                                    {
                                        ed.Append("Media Center Edition");
                                        // The Media Center year comes from the file version of
                                        // ehShell.exe, located by expanding %windir%. If the file
                                        // is missing, the edition stays "Media Center Edition"
                                        // with no year.
                                        FileInfo shellFile = new FileInfo(System.Environment.ExpandEnvironmentVariables(@"%windir%\ehome\ehShell.exe"));
                                        if (shellFile.Exists)
                                        {
                                            FileVersionInfo version = FileVersionInfo.GetVersionInfo(shellFile.FullName);
                                            // Traced: file build 2600 with private part 1217 gives
                                            // " 2004"; build 2600 with private part 1106 gives "
                                            // 2002"; build 2710 gives " 2005"; build 2650 appends
                                            // nothing.
                                            if (version.FileBuildPart == 2600)
                                                if (version.FilePrivatePart >= 1217)
                                                    ed.Append(" 2004");
                                                else
                                                    ed.Append(" 2002");
                                            else if (version.FileBuildPart >= 2700)
                                                ed.Append(" 2005");
                                        }
                                    }
                                    else if (GetSystemMetrics(SM_TABLETPC))
                                        ed.Append("Tablet PC Edition");
                                    else if (GetSystemMetrics(SM_STARTER))
                                        ed.Append("Starter Edition");
                                    else if ((osVersionInfo.wSuiteMask & VER_SUITE_EMBEDDEDNT) == VER_SUITE_EMBEDDEDNT)
                                        ed.Append("Embedded");
                                    else if ((osVersionInfo.wSuiteMask & VER_SUITE_PERSONAL) != VER_SUITE_PERSONAL)
                                        ed.Append("Professional");
                                    break;
                                // Minor 2 covers both the XP Professional workstation line and
                                // Server 2003. The architecture read here selects the Itanium, x64
                                // or plain wording in either case.
                                case 2:
                                    SYSTEM_INFO info;
                                    GetSystemInfo(out info);
                                    // A workstation on x86 gets plain "Professional", while one on
                                    // AMD64 becomes "Professional x64 Edition". A product type
                                    // that is neither workstation, server nor domain controller
                                    // leaves both strings empty.
                                    if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                                    {
                                        nm.Append("Windows XP");
                                        ed.Append("Professional");
                                        if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                            ed.Append(" for Itanium-based Systems");
                                        else if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                            ed.Append(" x64 Edition");
                                    }
                                    else if (osVersionInfo.wProductType == VER_NT_SERVER || osVersionInfo.wProductType == VER_NT_DOMAIN_CONTROLLER)
                                    {
                                        nm.Append("Windows Server 2003");
                                        // R2 goes onto the name, not the edition, whenever the
                                        // SM_SERVERR2 metric is nonzero.
                                        if (GetSystemMetrics(SM_SERVERR2))
                                            nm.Append(" R2");
                                        // Suite bits are tested in a fixed order: Datacenter,
                                        // Enterprise, Blade, Compute Server, then Standard as the
                                        // fallback. Only the first bit that matches decides the
                                        // edition, and each branch then picks its Itanium, x64 or
                                        // plain wording.
                                        if ((osVersionInfo.wSuiteMask & VER_SUITE_DATACENTER) == VER_SUITE_DATACENTER)
                                        {
                                            // Example: the Datacenter bit on AMD64 gives
                                            // "Datacenter x64 Edition". Any architecture value
                                            // that is neither IA64 nor AMD64, Intel included, gets
                                            // "Datacenter Edition".
                                            if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                                ed.Append("Datacenter Edition for Itanium-based Systems");
                                            else if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                                ed.Append("Datacenter x64 Edition");
                                            else
                                                ed.Append("Datacenter Edition");
                                        }
                                        else if ((osVersionInfo.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                        {
                                            if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                                ed.Append("Enterprise Edition for Itanium-based Systems");
                                            else if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                                ed.Append("Enterprise x64 Edition");
                                            else
                                                ed.Append("Enterprise Edition");
                                        }
                                        else if ((osVersionInfo.wSuiteMask & VER_SUITE_BLADE) == VER_SUITE_BLADE)
                                        {
                                            if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                                ed.Append("Web Edition for Itanium-based Systems");
                                            else if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                                ed.Append("Web x64 Edition");
                                            else
                                                ed.Append("Web Edition");
                                        }
                                        else if ((osVersionInfo.wSuiteMask & VER_SUITE_COMPUTE_SERVER) == VER_SUITE_COMPUTE_SERVER)
                                        {
                                            if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                                ed.Append("Compute Cluster Edition for Itanium-based Systems");
                                            else if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                                ed.Append("Compute Cluster x64 Edition");
                                            else
                                                ed.Append("Compute Cluster Edition");
                                        }
                                        else
                                        {
                                            if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                                ed.Append("Standard Edition for Itanium-based Systems");
                                            else if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                                ed.Append("Standard x64 Edition");
                                            else
                                                ed.Append("Standard Edition");
                                        }
                                    }
                                    break;
                            }
                            break;
                        // For 6.x, each minor version asks GetProductInfo for the edition code and
                        // hands it to GetProductName. wProductType from GetVersionEx only chooses
                        // between the client and the server name.
                        case 6:
                            switch (osVersionInfo.dwMinorVersion)
                            {
                                case 0:
                                    SYSTEM_INFO info;
                                    GetSystemInfo(out info);
                                    ProductType productType;
                                    // The version arguments are fixed constants rather than the
                                    // numbers returned by GetVersionEx.
                                    GetProductInfo(6, 0, 0, 0, out productType);
                                    // A product type outside these cases leaves the name empty,
                                    // while the edition is still filled below.
                                    switch (osVersionInfo.wProductType)
                                    {
                                        case VER_NT_WORKSTATION:
                                            nm.Append("Windows Vista");
                                            break;
                                        case VER_NT_SERVER:
                                        case VER_NT_DOMAIN_CONTROLLER:
                                            nm.Append("Windows Server 2008");
                                            break;
                                    }
                                    // Example: Vista reporting PRODUCT_BUSINESS on AMD64 yields
                                    // the name "Windows Vista" and the edition "Business x64
                                    // Edition".
                                    ed.Append(GetProductName(6, 0, productType));
                                    // Only the 6.0 branch adds architecture suffixes; the 6.1 and
                                    // 6.2 editions carry none.
                                    if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                        ed.Append(" x64 Edition");
                                    if (info.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                        ed.Append(" for Itanium-based Systems");
                                    break;
                                case 1:
                                    SYSTEM_INFO sinfo;
                                    GetSystemInfo(out sinfo);
                                    ProductType pType;
                                    GetProductInfo(6, 1, 0, 0, out pType);
                                    switch (osVersionInfo.wProductType)
                                    {
                                        case VER_NT_WORKSTATION:
                                            nm.Append("Windows 7");
                                            break;
                                        case VER_NT_SERVER:
                                        case VER_NT_DOMAIN_CONTROLLER:
                                            nm.Append("Windows Server 2008 R2");
                                            break;
                                    }
                                    // Example: Windows 7 reporting PRODUCT_BUSINESS gets
                                    // "Professional" here, because GetProductName chooses between
                                    // Business and Professional by minor version for that code.
                                    ed.Append(GetProductName(6, 1, pType));
                                    break;
                                case 2:
                                    SYSTEM_INFO osinfo;
                                    GetSystemInfo(out osinfo);
                                    ProductType ptype;
                                    GetProductInfo(6, 1, 0, 0, out ptype);
                                    switch (osVersionInfo.wProductType)
                                    {
                                        case VER_NT_WORKSTATION:
                                            nm.Append("Windows 8");
                                            break;
                                        case VER_NT_SERVER:
                                        case VER_NT_DOMAIN_CONTROLLER:
                                            nm.Append("Windows Server 2012");
                                            break;
                                    }
                                    // Minor 2 shares the 6.1 behaviour in GetProductName, so
                                    // PRODUCT_BUSINESS also reads "Professional" here.
                                    ed.Append(GetProductName(6, 2, ptype));
                                    break;
                            }
                            break;
                    }
                }
            }

            // Both builders are converted here however detection ended. A builder nothing was
            // appended to yields an empty string, never null.
            edition = ed.ToString();
            name = nm.ToString();
        }

        /// <summary>
        /// Read from Environment.OSVersion on each access, separately from the native results
        /// cached by the static constructor.
        /// </summary>
        public static System.Version Version
        {
            get
            {
                return System.Environment.OSVersion.Version;    
            }
        }

        /// <summary>
        /// Also read from Environment.OSVersion, not from the szCSDVersion text that GetVersionEx
        /// filled.
        /// </summary>
        public static string ServicePack
        {
            get
            {
                return System.Environment.OSVersion.ServicePack;
            }
        }

        /// <summary>
        /// Returns the cached edition, such as "Standard x64 Edition" for Server 2003 Standard on
        /// AMD64, or an empty string when nothing was detected.
        /// </summary>
        public static string Edition
        {
            get
            {
                return edition;
            }
        }

        /// <summary>
        /// Returns the cached product name, such as "Windows Server 2003 R2", or an empty string
        /// when nothing was detected.
        /// </summary>
        public static string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Maps a GetProductInfo code to edition text, but only for major version 6 with minor 0, 1
        /// or 2. Any other version, PRODUCT_UNDEFINED, or an unlisted code returns an empty string,
        /// never null.
        /// </summary>
        private static string GetProductName(int major, int minor, ProductType productType)
        {
            if (major == 6)
            {
                if (minor == 0 || minor == 1 || minor == 2)
                {
                    switch (productType)
                    {
                        case ProductType.PRODUCT_UNDEFINED:
                            return string.Empty;
                        case ProductType.PRODUCT_ULTIMATE:
                            return "Ultimate";
                        case ProductType.PRODUCT_HOME_BASIC:
                            return "Home Basic";
                        case ProductType.PRODUCT_HOME_PREMIUM:
                            return "Home Premium";
                        case ProductType.PRODUCT_ENTERPRISE:
                            return "Enterprise";
                        case ProductType.PRODUCT_HOME_BASIC_N:
                            return "Home Basic N";
                        case ProductType.PRODUCT_BUSINESS:
                            // The same code reads "Business" on 6.0 and "Professional" on 6.1 and
                            // 6.2.
                            if (minor == 0)
                            {
                                return "Business";
                            }
                            else
                            {
                                return "Professional";  
                            }
                        case ProductType.PRODUCT_STANDARD_SERVER:
                            return "Standard";
                        case ProductType.PRODUCT_DATACENTER_SERVER:
                            return "Datacenter";
                        case ProductType.PRODUCT_SMALLBUSINESS_SERVER:
                            return "Small Business";
                        case ProductType.PRODUCT_ENTERPRISE_SERVER:
                            return "Enterprise";
                        case ProductType.PRODUCT_STARTER:
                            return "Starter";
                        case ProductType.PRODUCT_DATACENTER_SERVER_CORE:
                            return "Datacenter Core";
                        case ProductType.PRODUCT_STANDARD_SERVER_CORE:
                            return "Standard Core";
                        case ProductType.PRODUCT_ENTERPRISE_SERVER_CORE:
                            return "Enterprise Core";
                        case ProductType.PRODUCT_ENTERPRISE_SERVER_IA64:
                            return "Enterprise for Itanium-based Systems";
                        case ProductType.PRODUCT_BUSINESS_N:
                            return "Business N";
                        case ProductType.PRODUCT_WEB_SERVER:
                            return "Web";
                        case ProductType.PRODUCT_CLUSTER_SERVER:
                            return "Compute Cluster";
                        case ProductType.PRODUCT_HOME_SERVER:
                            return "Home";
                        case ProductType.PRODUCT_STORAGE_EXPRESS_SERVER:
                            return "Storage Express";
                        case ProductType.PRODUCT_STORAGE_STANDARD_SERVER:
                            return "Storage";
                        case ProductType.PRODUCT_STORAGE_WORKGROUP_SERVER:
                            return "Workgroup";
                        case ProductType.PRODUCT_STORAGE_ENTERPRISE_SERVER:
                            return "Storage Enterprise";
                        case ProductType.PRODUCT_SERVER_FOR_SMALLBUSINESS:
                            return "Essential Server Solutions";
                        case ProductType.PRODUCT_SMALLBUSINESS_SERVER_PREMIUM:
                            return "Small Business Premium";
                        case ProductType.PRODUCT_HOME_PREMIUM_N:
                            return "Home Premium N";
                        case ProductType.PRODUCT_ENTERPRISE_N:
                            return "Enterprise N";
                        case ProductType.PRODUCT_ULTIMATE_N:
                            return "Ultimate N";
                        case ProductType.PRODUCT_WEB_SERVER_CORE:
                            return "Web Core";
                        case ProductType.PRODUCT_MEDIUMBUSINESS_SERVER_MANAGEMENT:
                            return "Essential Business Server Management";
                        case ProductType.PRODUCT_MEDIUMBUSINESS_SERVER_SECURITY:
                            return "Essential Business Server Security";
                        case ProductType.PRODUCT_MEDIUMBUSINESS_SERVER_MESSAGING:
                            return "Essential Business Server Messaging";
                        case ProductType.PRODUCT_SERVER_FOUNDATION:
                            return "Foundation";
                        // The _V codes return text that begins with "without Hyper-V", so on 6.1
                        // the whole edition reads, for example, "without Hyper-V Standard".
                        case ProductType.PRODUCT_SERVER_FOR_SMALLBUSINESS_V:
                            return "without Hyper-V Essential Server Solutions";
                        case ProductType.PRODUCT_STANDARD_SERVER_V:
                            return "without Hyper-V Standard";
                        case ProductType.PRODUCT_DATACENTER_SERVER_V:
                            return "without Hyper-V Datacenter";
                        case ProductType.PRODUCT_ENTERPRISE_SERVER_V:
                            return "without Hyper-V Enterprise";
                        case ProductType.PRODUCT_DATACENTER_SERVER_CORE_V:
                            return "without Hyper-V Datacenter Core";
                        case ProductType.PRODUCT_STANDARD_SERVER_CORE_V:
                            return "without Hyper-V Standard Core";
                        case ProductType.PRODUCT_ENTERPRISE_SERVER_CORE_V:
                            return "without Hyper-V Enterprise Core";
                        case ProductType.PRODUCT_HYPERV:
                            return "Hyper-V";
                        default:
                            return "";
                    }
                }
            }
            return "";
        }
    }
}
