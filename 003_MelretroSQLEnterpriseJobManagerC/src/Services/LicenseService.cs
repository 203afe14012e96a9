/*
 * Holds the application's license state: the stored key is read through a license DAO and
 * summarized against the managed instance count and host name, and the result is cached in
 * currentLicense and published to configuration flags. The first read of CurrentLicense triggers
 * an enforced check, AddLicense validates a new key before storing and re-checking it, and
 * CheckLicenseIfIntervalExpired repeats the enforced check once the last one is older than a given
 * span. When no key is stored, a 14-day trial key is generated and stored. Most state changes run
 * under writeLock, whose monitor is reentrant, so nested calls from the same thread do not block.
 */
using System;
using System.Diagnostics;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services.Licensing;
using Microsoft.Win32;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class LicenseService
    {
        static Logger logger = Logger.GetLogger(typeof(LicenseService));

        private ILicenseDAO licenseDAO;
        /// <summary>
        /// Stays null until the first check and can return to null if a check is applied with a
        /// null summary.
        /// </summary>
        private LicenseSummary currentLicense;
        private object writeLock = new object();
        /// <summary>
        /// Starting at MinValue makes the first interval check always run, since now minus MinValue
        /// exceeds any practical interval.
        /// </summary>
        private DateTime lastChecked = DateTime.MinValue;

        #region Constructor
        /// <summary>
        /// Failure to obtain the DAO is wrapped in a ServiceException, so construction fails rather
        /// than leaving a service without a DAO.
        /// </summary>
        public LicenseService(IDAOProvider daoProvider)
        {
            try
            {
                licenseDAO = daoProvider.GetLicenseDAO();
            }
            catch (Exception exception)
            {
                throw new ServiceException("Error to get DaoProvider", exception);
            }
        }
        #endregion

        #region Methods
        public Boolean IsExpired()
        {
            // Reading CurrentLicense may itself run an enforced check; if that still yields
            // nothing, the license is treated as expired.
            if (CurrentLicense == null)
            {
                return true;
            }

            // An expiration exactly equal to the current time already counts as expired.
            return DateTime.Now >= CurrentLicense.Expiration;
        }
        #endregion

        #region - License Service Methods -

        /// <summary>
        /// Gets active License summary
        /// </summary>
        /// <exception cref="ServiceException">Thrown if any other error occurs</exception>
        public LicenseSummary CurrentLicense
        {
            get
            {
                // The check runs only while the cache is empty, so if a check leaves it null, the
                // next read tries again.
                lock (writeLock)
                {
                    if (currentLicense == null)
                    {
                        // Should only happen on startup.
                        CheckLicense(true);
                    }
                    return currentLicense;
                }
            }
        } // End - LicenseService.CurrentLicense

        /// <summary>
        /// Gets the time of the last enforced license check
        /// </summary>
        public DateTime LastChecked { get { return lastChecked; } }


        public License GetLicense()
        {
            // Returns the stored record as is, which may be null when no key has been saved;
            // GetLicenseSummary tests for that.
            return licenseDAO.GetLicense();
        }

        /// <summary>
        /// Adds a new license to repository
        /// </summary>
        /// <param name="license_key">License key for verification</param>
        /// <returns>Returns the LincenseKeySummary object</returns>
        /// <exception cref="ApplicationException">Thrown if the key is rejected</exception>
        public LicenseSummary AddLicense(string license_key)
        {
            using (logger.DebugCall())
            {
                lock (writeLock)
                {
                    // The current summary supplies the monitored server count and repository name,
                    // so the new key is judged under the same conditions as the active one.
                    LicenseSummary currentVersion = GetLicenseSummary(null);
                    LicenseSummary newVersion = LicenseSummary.SummarizeKey(currentVersion.MonitoredServers,
                                                                                          currentVersion.Repository,
                                                                                          license_key);
                    String errorMessage = String.Empty;

                    // An OK status can still be rejected: a non-empty comment becomes the error,
                    // and so does a shorter expiry. For example, a current non-permanent OK
                    // license expiring in 30 days cannot be replaced by a key expiring in 10 days.
                    switch (newVersion.Status)
                    {
                        case LicenseStatus.OK:
                            if (!string.IsNullOrEmpty(newVersion.Comment))
                                errorMessage = newVersion.Comment;
                            else if (currentVersion.Status == LicenseStatus.OK
                                     && !currentVersion.IsPermanent
                                     && currentVersion.Expiration > newVersion.Expiration)
                            {
                                errorMessage = "Existing license cannot be replaced by a new license with earlier expiration date.";
                            }
                            break;
                        case LicenseStatus.CountExceeded:
                            errorMessage = "The number of currently monitored servers is greater than the number allowed by the specified key.";
                            break;
                        case LicenseStatus.Expired:
                            errorMessage = "License has expired.";
                            break;
                        default:
                            errorMessage = String.IsNullOrEmpty(newVersion.Comment) ? "Internal error in license check." : newVersion.Comment;
                            break;
                    }

                    // Any message rejects the key before it is stored, so the repository keeps its
                    // previous license.
                    if (!String.IsNullOrEmpty(errorMessage))
                    {
                        throw new ApplicationException(errorMessage);
                    }

                    // After storing, the summary is rebuilt from the repository, so the returned
                    // value and the cache reflect what was actually persisted. It is then applied
                    // as an enforced check, which updates the configuration flags and LastChecked.
                    AddLicenseWithoutCheck(license_key);

                    LicenseSummary updatedLicense = GetLicenseSummary(null);
                    CheckLicense(true, updatedLicense);

                    return updatedLicense;
                }
            }
        }

        /// <summary>
        /// A null or empty key means the stored key is evaluated (or a trial is created). A
        /// supplied key is summarized as is, without reading or writing the store.
        /// </summary>
        public LicenseSummary GetLicenseSummary(String key)
        {
            using (logger.DebugCall())
            {
                Int32 instanceCount = -1;
                // The host name is fetched outside the try block, so its failures propagate to the
                // caller instead of becoming a null result.
                String instanceName = licenseDAO.GetHostName();

                try
                {
                    Boolean loadExisting = true;
                    if (String.IsNullOrEmpty(key))
                    {
                        logger.Debug("key is null, will get key from repository.");
                        // Load existing license
                        License existing = ServiceFacade.Instance.LicenseService.GetLicense();
                        // When nothing is stored, key stays empty and the trial branch below takes
                        // over.
                        if (existing != null)
                        {
                            key = existing.Key;
                        }
                    }
                    else
                    {
                        loadExisting = false;
                    }

                    instanceCount = ServiceFacade.Instance.InstanceService.GetManagedInstanceCount();

                    // A trial is generated only when the stored key was requested and none exists.
                    // A caller-supplied key never triggers one.
                    if (loadExisting && String.IsNullOrEmpty(key))
                    {
                        // No existing key, so must have an expired trial.
                        // We need to generate a new trial instead of checking an existing one.
                        key = this.CreateTrial(instanceName);
                    }

                    LicenseSummary lksummary = LicenseSummary.SummarizeKey(instanceCount, instanceName, key);
                    logger.Info("Returning license: ", lksummary);
                    return lksummary;
                }
                catch (Exception exception)
                {
                    // Every failure is logged as fatal and turned into null, so callers such as
                    // CheckLicense must cope with a null summary.
                    logger.Fatal(exception);
                    return null;
                }
            }
        }

        // Check expiration. 
        public void CheckLicenseIfIntervalExpired(TimeSpan interval)
        {
            // With a one-day interval, a last check 25 hours ago triggers a new one, while a check
            // 23 hours ago does nothing.
            if (DateTime.Now - LastChecked > interval)
            {
                logger.DebugFormat("Checking license since the last check was at {0} and the interval {1} expired.", LastChecked, interval);
                // Errors are logged and swallowed so that periodic callers keep running.
                try
                {
                    CheckLicense(true);
                }
                catch (Exception ex)
                {
                    logger.Error("Daily license check failed:", ex);
                }
            }
        }

        public void UpdateRegisteredInstanceCount()
        {
            try
            {
                // Updates the cached summary in place without taking writeLock. Any exception,
                // including one caused by an empty cache, is only logged.
                currentLicense.MonitoredServers = ServiceFacade.Instance.InstanceService.GetManagedInstanceCount();
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(logger, "LicenseManager.UpdateRegisteredInstanceCount() Exception", exception);
            }
        }

        public void Log()
        {
            try
            {
                // Each read of CurrentLicense may run an enforced check if nothing is cached yet.
                if (CurrentLicense != null)
                {
                    logger.InfoFormat("License - ExpirationDate:{0} IsExpired:{1}", CurrentLicense.Expiration, IsExpired());
                }
                else
                {
                    logger.Info("License - No license found!");
                }
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(logger, "LicenseManager.Log() Exception", exception);
            }
        }

        /// <summary>
        /// Stores the key with no validation. AddLicense calls it only after its own checks, and
        /// CreateTrial calls it for generated keys.
        /// </summary>
        public void AddLicenseWithoutCheck(String license_key)
        {
            lock (writeLock)
            {
                this.licenseDAO.AddLicense(license_key);
            }
        } // End AddLicenseWithoutCheck

        #endregion

        #region - Private Members -
        /// <summary>
        /// Check that the current license is valid and not close to expiration.
        /// </summary>
        /// <param name="enforce">Update the license state if license is invalid, expired, etc. Only true on startup and add license.</param>
        public LicenseSummary CheckLicense(Boolean enforce)
        {
            using (logger.DebugCall())
            {
                lock (writeLock) // Don't allow multiple service instances to check license at the same time.
                {
                    LicenseSummary summary = GetLicenseSummary(null);
                    // A null summary, such as one caused by a lookup failure, re-applies the
                    // previous cached license instead of clearing it. The caller still receives
                    // the fresh, possibly null, summary.
                    CheckLicense(enforce, summary ?? currentLicense); // If the summary is null, set it to currentLicense (ug)
                    return summary;
                }
            }
        }

        /// <summary>
        /// Check that the current license is valid and not close to expiration.
        /// </summary>
        /// <param name="enforce">Update the license state if license is invalid, expired, etc. Only true on startup and add license.</param>
        private void CheckLicense(Boolean enforce, LicenseSummary license)
        {
            using (logger.DebugCall())
            {
                logger.Debug("enforce = ", enforce);
                // The cache is replaced unconditionally before any status test, so a null argument
                // empties it.
                currentLicense = license;

                if (currentLicense != null)
                {
                    if (currentLicense.Status == LicenseStatus.OK)
                    {
                        if (enforce)
                        {
                            // Only an enforced check changes the configuration flags; an unlimited
                            // license is published as -1 licensed instances.
                            ConfigurationFacade.Instance.LicenseExpired = false;
                            ConfigurationFacade.Instance.NumberLicensedInstances = currentLicense.IsUnlimited
                                                                                       ? -1
                                                                                       : currentLicense.LicensedServers;
                        }

                        // Warn if expiration date is approaching.
                        TimeSpan ts = currentLicense.Expiration - DateTime.Now;
                        // Trials warn within 7 days of expiry and other licenses within 14. For
                        // example, a trial with 5 days left warns, and so does a full license with
                        // 10 days left.
                        int licenseRenewalDays = currentLicense.IsTrial ?
                            7 :
                            14;

                        if (ts < TimeSpan.FromDays(licenseRenewalDays))
                        {
                            string txt = String.Format("License will expire soon: {0}", currentLicense.ToString());
                            logger.Warn(txt);
                            try
                            {
                                // The warning also goes to the Windows event log with event id
                                // 31000 and category 1; a failure to write there is logged and
                                // does not stop the check.
                                Logger.EventLogging.EventLog.WriteEntry(txt, EventLogEntryType.Warning, 31000, 1);
                            }
                            catch (Exception eventLogWriteException)
                            {
                                logger.Error("Error writing to the event log for message:\n {0} \nError: {1}", txt, eventLogWriteException.ToString());
                            }
                        }

                        // The registry marker is written only for non-trial licenses that pass the
                        // check.
                        if (!currentLicense.IsTrial)
                        {
                            WriteRegistryMarker();
                        }
                    }
                    else
                    {
                        // Any status other than OK is logged as a violation, but the expired flag
                        // is set only when enforcing.
                        logger.ErrorFormat("License Violation: {0}", currentLicense.ToString());
                        if (enforce)
                        {
                            ConfigurationFacade.Instance.LicenseExpired = true;
                        }
                    }
                }
                else
                {
                    logger.Error("License Violation: No license found!");
                    if (enforce)
                    {
                        ConfigurationFacade.Instance.LicenseExpired = true;
                    }
                }

                // Only enforced checks advance LastChecked, so unenforced checks do not postpone
                // the next interval check.
                if (enforce)
                {
                    lastChecked = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Builds and stores a trial key bound to the host name, then returns it so
        /// GetLicenseSummary can summarize it immediately.
        /// </summary>
        private String CreateTrial(String instance)
        {
            using (logger.DebugCall())
            {
                DateTime repositoryCreationDateTime = ServiceFacade.Instance.RepositoryService.GetCreationDateTime();
                BBS.License.BBSLic license = new BBS.License.BBSLic();

                // The expiry is anchored to repository creation, not to the current time. A
                // repository created 20 days ago gets a trial that expired 6 days ago.
                license.ExpirationDate = repositoryCreationDateTime.AddDays(14);
                license.IsTrial = true;
                // The trial has no server limit, takes its product id from configuration, and is
                // scoped to the instance through a hash of its name.
                license.Limit1 = (int)BBS.License.BBSLic.Unlimited;
                license.ProductID = (short)ConfigurationFacade.Instance.ProductId;
                license.ProductVersion = new Version(2, 0);
                license.SetScopeHash(instance);

                // The key is encoded with the machine and process password and stored at once.
                string key = license.GetKeyString(LicensePW());
                AddLicenseWithoutCheck(key);

                return key;
            }
        }

        /// <summary>
        /// Make up a unique password for this machine and process ID.
        /// </summary>
        private Byte[] LicensePW()
        {
            // The password is the machine name followed by the process id, for example "HOST" and
            // 4321 give "HOST4321". It is then hashed, so it differs per process.
            System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
            string pw = proc.MachineName + proc.Id;
            return BBS.License.BBSLic.GetHash(pw);
        }

        // Write registry marker to maintain installer state. 
        // This is used by the installer to restore the existing repository connection info and license information during upgrades.
        private void WriteRegistryMarker()
        {
            // Opens or creates the application key under the local machine registry hive and sets
            // the config-info value to 1.
            RegistryKey regKeyAppRoot = null;
            try
            {
                regKeyAppRoot = Registry.LocalMachine.CreateSubKey(ConfigurationFacade.Instance.JobManagerRegistryPath,
                                                                   RegistryKeyPermissionCheck.ReadWriteSubTree);
                // The value is stored as a DWORD.
                regKeyAppRoot.SetValue(ConfigurationFacade.Instance.JobManagerRegistryConfigInfo, 1,
                                       RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                // Registry failures, for example from missing permissions, are only logged as
                // warnings so the license check still completes.
                logger.Warn("Error writing configinfo marker to registry: ", ex.Message);
            }
            finally
            {
                // The key is closed in finally even when SetValue fails; it stays null if
                // CreateSubKey threw.
                if (regKeyAppRoot != null)
                    regKeyAppRoot.Close();
            }
        }
        #endregion
    }
}
