namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Security.Principal;
    using TracerX;
    using Melretro.SQLEnterpriseJobManager.Common.Security;

    public static class AuthenticationHelper
    {
        #region fields
        /// <summary>
        /// Identity Cache lock.
        /// </summary>
        private static object _lockIdentity = new object();

        /// <summary>
        /// Identity Cache lock.
        /// </summary>
        private static object _lockIdentityCache = new object();

        /// <summary>
        /// Concurrent Cache of Normalized login names to their WindowsIdentity
        /// </summary>
        private static Dictionary<RemoteAuthToken, WindowsIdentity> _identityCache = new Dictionary<RemoteAuthToken, WindowsIdentity>();

        /// <summary>
        /// Logon type and provider values passed to LogonUserW, and the impersonation level passed
        /// to DuplicateToken.
        /// </summary>
        private const int LogonTypeNetwork = 3;
        private const int LogonTypeNewCredentials = 9;
        private const int LogonProviderWinnt50 = 3;
        private const int SecurityImpersonation = 2;

        /// <summary>
        /// Field values for the NETRESOURCE that InitWNet passes to WNetAddConnection2W; NoError is
        /// the success result it checks for.
        /// </summary>
        private const uint ResourceGlobalNet = 2;
        private const uint ResourceUsageConnectable = 1;
        private const uint ResourceTypeDisk = 1;
        private const int NoError = 0;
        #endregion

        #region nested classes

        /// <summary>
        /// Consolidated key to store pinned remote access authentications.
        /// </summary>
        private class RemoteAuthToken : IEquatable<RemoteAuthToken>
        {
            private RemoteAuthToken() { }

            /// <summary>
            /// The remote flag keeps identities from the two logon kinds apart, so the same
            /// credentials can hold one cache entry per kind.
            /// </summary>
            public RemoteAuthToken(AuthToken token, bool remote)
            {
                AuthToken = token;
                Remote = remote;
            }

            public AuthToken AuthToken { get; private set; }

            public bool Remote { get; private set; }

            /// <summary>
            /// Equal when both the AuthToken and the logon kind match; GetHashCode agrees with this.
            /// </summary>
            public bool Equals(RemoteAuthToken other)
            {
                // Null never matches; the AuthToken is compared first, and the flag only when the
                // tokens match.
                if (other == null) return false;
                if (AuthToken.Equals(other.AuthToken))
                {
                    return Remote.Equals(other.Remote);
                }
                else
                    return false;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as RemoteAuthToken);
            }

            /// <summary>
            /// XOR of the two hashes; equal keys give equal hashes because both parts take part in
            /// Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return AuthToken.GetHashCode() ^ Remote.GetHashCode();
            }
        }
        #endregion

        #region logging management

        /// <summary>
        /// logger
        /// </summary>
        private static Logger logX = Logger.GetLogger("Melretro.SQLEnterpriseJobManager.Common.Helpers.AuthenticationHelper");

        #endregion

        /// <summary>
        /// Evicts the entry for these credentials and logon kind; an empty user name or a missing
        /// key does nothing.
        /// </summary>
        public static void RemoveFromCache(string fullUsername, string password, bool remote)
        {
            if (string.IsNullOrEmpty(fullUsername))
                return;

            lock (_lockIdentityCache)
            {
                RemoteAuthToken akey = new RemoteAuthToken(new AuthToken(fullUsername, password), remote);
                if (_identityCache.ContainsKey(akey))
                {
                    _identityCache.Remove(akey);
                }
            }
        }

        /// <summary>
        /// Store a user's WindowsIdentity in the AD Cache.
        /// </summary>
        /// <param name="fullUsername"></param>
        /// <param name="password"></param>
        /// <param name="remote"></param>
        /// <param name="wi"></param>
        public static void AddToCache(string fullUsername, string password, bool remote, WindowsIdentity wi)
        {
            // Stores or overwrites the identity for this credential pair and kind. An empty user
            // name is ignored, so nothing is cached for the current-principal path.
            if (string.IsNullOrEmpty(fullUsername))
                return;

            lock (_lockIdentityCache)
            {
                RemoteAuthToken rtoken = new RemoteAuthToken(new AuthToken(fullUsername, password), remote);
                _identityCache[rtoken] = wi;
            }
        }

        /// <summary>
        /// Try and get a user in the cache
        /// </summary>
        /// <param name="fullUsername"></param>
        /// <param name="password"></param>
        /// <param name="remote">True to return the cached remote identity.</param>
        /// <returns>WindowsIdentity</returns>
        public static WindowsIdentity GetFromCache(string fullUsername, string password, bool remote)
        {
            // Returns null for an empty user name or a cache miss.
            if (string.IsNullOrEmpty(fullUsername))
                return null;

            lock (_lockIdentityCache)
            {
                WindowsIdentity wi;
                RemoteAuthToken rtoken = new RemoteAuthToken(new AuthToken(fullUsername, password), remote);
                _identityCache.TryGetValue(rtoken, out wi);
                return wi;
            }
        }

        /// <summary>
        /// Defaults to the network logon kind.
        /// </summary>
        public static WindowsIdentity GetCurrentIdentity(string fullUsername, string password)
        {
            return GetCurrentIdentity(fullUsername, password, true);
        }

        /// <summary>
        /// The identity lock is held across the cache check and the logon, so concurrent callers
        /// with the same credentials log on only once. GetFromCache and AddToCache take the cache
        /// lock inside this lock.
        /// </summary>
        public static WindowsIdentity GetCurrentIdentity(string fullUsername, string password, bool network)
        {
            lock (_lockIdentity)
            {
                WindowsIdentity wi = GetFromCache(fullUsername, password, network);
                if (wi != null)
                    return wi;

                // A null user name skips the logon and returns the identity already running this
                // thread. An empty one misses in GetFromCache and still attempts a logon.
                if (fullUsername != null)
                {
                    IntPtr userToken = IntPtr.Zero;
                    IntPtr impersonationToken = IntPtr.Zero;

                    try
                    {
                        // A name without a backslash logs on against the local machine, with "."
                        // as the domain.
                        string domain = ParseDomainFromFullUsername(fullUsername);
                        string username = ParseUsernameFromFullUsername(fullUsername);
                        logX.Debug(String.Format("Authenticating username {0}\\{1}", domain, username));

                        // When network is true the new-credentials logon type is used, otherwise
                        // the network logon type; userToken receives the logon token.
                        bool success = NativeMethods.LogonUserW(username, domain, password,
                                                        network ? LogonTypeNewCredentials : LogonTypeNetwork,
                                                        LogonProviderWinnt50,
                                                        ref userToken);

                        if (!success)
                        {
                            // Read right after the failed call so no other API call can overwrite
                            // the last Win32 error.
                            int errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                            // 1314 == ERROR_PRIVILEGE_NOT_HELD 
                            //  Windows errors: http://msdn.microsoft.com/en-us/library/ms681381(VS.85).aspx
                            if (errorCode == 1314)
                            {
                                string message = String.Format(String.Format("Could not impersonate user {0}; confirm that the service user account has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).", fullUsername) + " Error message: {0}", NativeMethods.GetErrorMessage(errorCode));
                                logX.Error(message);
                                throw new ApplicationException(message);
                            }

                            // Any other logon failure surfaces as a SecurityException that carries
                            // the system error text.
                            string logonMessage = String.Format("Could not log on user, {0}", NativeMethods.GetErrorMessage(errorCode));
                            logX.Error(logonMessage);
                            throw new SecurityException(logonMessage);
                        }

                        // Copies the logon token at impersonation level; the WindowsIdentity below
                        // is built from this copy.
                        success = NativeMethods.DuplicateToken(userToken,
                                               SecurityImpersonation,
                                               ref impersonationToken);

                        if (!success)
                        {
                            int nError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            throw new SecurityException(String.Format("Could not log on user (with impersonation token), {0}", NativeMethods.GetErrorMessage(nError)));
                        }

                        // get a WindowsIdentity from the impersonation token
                        wi = new NamedWindowsIdentity(impersonationToken, fullUsername);

                        // Cached under the same key GetFromCache used above, so the next call with
                        // these credentials and kind returns this instance.
                        AddToCache(fullUsername, password, network, wi);
                    }
                    finally
                    {
                        // The finally releases both native handles whether the logon succeeded or
                        // threw.
                        NativeMethods.CloseHandle(userToken);
                        NativeMethods.CloseHandle(impersonationToken);
                    }
                }
                else
                {
                    // Uses the thread's principal when it is a Windows identity, otherwise the
                    // process token.
                    wi = System.Threading.Thread.CurrentPrincipal.Identity as WindowsIdentity;
                    if (wi == null)
                        wi = WindowsIdentity.GetCurrent(false);
                }
                return wi;
            }
        }

        /// <summary>
        /// Connects a drive letter or UNC path to a network resource.
        /// This is apparently necessary in some cases when using
        /// a WindowsIdentity to impersonate a user on a remote machine.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool InitWNet(string path, string username, string password)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path cannot be empty.", "path");

            // Only UNC paths need a connection; any other path returns true without touching the
            // network.
            if (path.StartsWith(@"\\"))
            {
                string s = path.TrimStart(new char[] { '\\' });
                string[] parts = s.Split('\\');

                if (parts.Length >= 2)
                {
                    string sharePath = String.Format(@"\\{0}\{1}", parts[0], parts[1]);

                    // Test access.
                    try
                    {
                        // Reading the creation time serves as an access probe; if it succeeds the
                        // share is already reachable and no connection is made.
                        System.IO.Directory.GetCreationTime(sharePath);
                        return true;
                    }
                    catch
                    {
                        // Connect
                        logX.DebugFormat("Initializing Windows Networking for share: \"{0}\"", sharePath);
                        NativeMethods.NETRESOURCE nr = new NativeMethods.NETRESOURCE();
                        nr.dwScope = ResourceGlobalNet;
                        nr.dwUsage = ResourceUsageConnectable;
                        nr.dwType = ResourceTypeDisk;
                        nr.LocalName = null;
                        nr.RemoteName = sharePath;
                        nr.Provider = null;
                        // Connects without a local drive letter, using the given credentials;
                        // returns true only when the call returns NoError.
                        int result = NativeMethods.WNetAddConnection2W(ref nr, password, username, 0);
                        return result == NoError;
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Impersonate the current windows identity on the local client.
        /// </summary>
        /// <returns></returns>
        public static WindowsImpersonationContext ImpersonateRemoteUser()
        {
            return ImpersonateRemoteUser(true);
        }

        public static WindowsImpersonationContext ImpersonateRemoteUser(bool network)
        {
            return ImpersonateRemoteUser(null, null, network);
        }

        /// <summary>
        /// Impersonate the current or supplied user on the local client.
        /// </summary>
        /// <param name="windowsUsername"></param>
        /// <param name="windowsPassword"></param>
        /// <returns></returns>
        public static WindowsImpersonationContext ImpersonateRemoteUser(string windowsUsername, string windowsPassword)
        {
            return ImpersonateRemoteUser(windowsUsername, windowsPassword, true);
        }

        public static WindowsImpersonationContext ImpersonateRemoteUser(string windowsUsername, string windowsPassword, bool network)
        {
            // Tracks whether the single retry has been used. The first impersonation failure
            // evicts the cached identity and loops to log on again; a second failure throws with
            // the privilege hint and the original exception inside.
            bool ensureUserWasCached = false;
            WindowsImpersonationContext impersonationContext;
            do
            {
                impersonationContext = null;
                WindowsIdentity wi = GetCurrentIdentity(windowsUsername, windowsPassword, network); // can be null
                if (wi != null)
                {
                    try
                    {
                        // Captured before Impersonate so the log shows which user was replaced.
                        string currentName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

                        impersonationContext = wi.Impersonate();
                        logX.DebugFormat("Impersonated \"{0}\".  Prior user was \"{1}\".", wi.Name, currentName);
                        return impersonationContext;
                    }
                    catch (Exception ex)
                    {
                        // Why were we unable to impersonate?  Remove the user from the cache and try again.
                        RemoveFromCache(windowsUsername, windowsPassword, network);

                        if (ensureUserWasCached)
                            throw new ApplicationException(String.Format("Could not impersonate user {0}; confirm that the service user account has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).", wi.Name), ex);

                        ensureUserWasCached = true;
                        continue;
                    }
                }
                // Reached only when no identity was obtained, because every path that has one
                // returns, continues or throws.
                throw new SecurityException("A valid Windows username and password must be provided.");
            }
            while (ensureUserWasCached);

            return impersonationContext;
        }

        /// <summary>
        /// Reverts the thread to the identity it had before Impersonate, disposes the context and
        /// sets the caller's reference to null, so a second call does nothing.
        /// </summary>
        public static void UndoImpersonation(ref WindowsImpersonationContext impersonationContext)
        {
            if (impersonationContext != null)
            {
                // Read before Undo so the log message can name it.
                string originalUser = System.Threading.Thread.CurrentPrincipal.Identity.Name;
                impersonationContext.Undo();
                logX.DebugFormat("Unimpersonated \"{0}\".  Current user is \"{1}\".", originalUser, System.Security.Principal.WindowsIdentity.GetCurrent().Name);
                impersonationContext.Dispose();
                impersonationContext = null;
            }
        }

        #region private helpers

        /// <summary>
        /// Extracts the domain from a "domain\username" string.  If no
        /// domain was provided, "." is returned to use the local machine.
        /// </summary>
        /// <param name="fullUsername"></param>
        /// <returns></returns>
        private static string ParseDomainFromFullUsername(string fullUsername)
        {
            int index = fullUsername.IndexOf("\\");
            if (index > 0)
            {
                return fullUsername.Substring(0, index);
            }
            return ".";
        }

        /// <summary>
        /// Extracts the username from a "domain\username" string.
        /// </summary>
        /// <param name="fullUsername"></param>
        /// <returns></returns>
        private static string ParseUsernameFromFullUsername(string fullUsername)
        {
            int index = fullUsername.IndexOf("\\") + 1;
            if (index > 0)
            {
                return fullUsername.Substring(index, fullUsername.Length - index);
            }
            return fullUsername;
        }

        #endregion

        #region NamedWindowsIdentity

        /// <summary>
        /// A WindowsIdentity with an explicit name
        /// </summary>
        sealed class NamedWindowsIdentity : WindowsIdentity
        {
            public NamedWindowsIdentity(IntPtr userToken, string knownName)
                : base(userToken)
            {
                name = string.IsNullOrEmpty(knownName) ? null : knownName.ToUpper();
            }

            string name;

            /// <summary>
            /// Overrides the Name property
            /// </summary>
            public override string Name
            {
                get { return name ?? base.Name; }
            }
        }
        #endregion
    }
}
