/*
 * Second link of the digest chain: stores the processed instance through ServiceFacade, then
 * updates and triggers job chains through the job chain DAO. Each phase is timed into the shared
 * DigesterSummary. An instance that is not online only gets its status updated. An online instance
 * bumps the collected instance version and is saved. Then its categories, schedules and jobs (with
 * their job schedules and histories) are saved in that order, because jobs look up the Ids written
 * back onto those categories and schedules. After that, categories, schedules and jobs are
 * synchronized. Per-item errors are logged and skipped, but a save loop throws
 * OperationCanceledException once cancellation is requested or too many items fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{
    public class StoreHandler : DataHandler
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(StoreHandler));
        /// <summary>
        /// Limit per save loop: the fourth failure (4 &gt; 3) aborts. Counters are local to each
        /// loop, so every collection gets its own allowance.
        /// </summary>
        private const int MaxErrorCount = 3;
        private IDAOProvider provider;
        /// <summary>
        /// Set on each Handle call so the private methods can record intervals. Concurrent calls on
        /// one handler object would share it.
        /// </summary>
        private DigesterSummary currentSummary;
        private IJobChainDAO jobChainDao;

        public StoreHandler(IDAOProvider provider)
        {
            this.provider = provider;
	        jobChainDao = provider.GetJobChainDAO();
        }

        public override void Handle(Instance instance, CancellationToken cancellationToken, ref DigesterSummary summary)
        {
            CancellOperationToken = cancellationToken;
            currentSummary = summary;

            if (instance == null)
            {
                throw new ServiceException(Domain.Messages.NotNullInstance);
            }

            using (Logger.DebugCall("Store Handle"))
            {
                Logger.DebugFormat("Store Handler for instance: {0} {1}",instance.Id,instance.Name);
                // This interval covers StoreInstance only, not the job chain calls below.
                currentSummary.StoreHandler.StartTime = DateTime.Now;

                StoreInstance(instance);

                currentSummary.StoreHandler.EndTime = DateTime.Now;
                // These run for every non-null instance, online or not, once storing has finished
                // without throwing.
                jobChainDao.UpdateJobChainScheduleStatus();
	            jobChainDao.TriggerChain();
            }

            // The alert handler is reached only if nothing above threw.
            NextHandle(instance, cancellationToken, ref summary);

        }

   

        #region Instance procedures

        private void StoreInstance(Instance instance)
        {
            currentSummary.StoreHandlerInstance.StartTime =  DateTime.Now;
            // In this branch StoreHandlerInstance.EndTime and the later intervals are never set.
            if (instance.Status != InstanceStatus.Online)
            {
                ServiceFacade.Instance.InstanceService.UpdateInstanceStatus(instance);
            }
            else {
                ServiceFacade.Instance.CollectorService.IncreaseCollectedInstanceVersion();
                // The stored instance's Id, not the collected one's, keys the categories,
                // schedules and jobs saved below.
                Instance instanceStored = ServiceFacade.Instance.InstanceService.SaveInstance(instance, true);
                Logger.DebugFormat("Instance saved: {0} {1}", instanceStored.Id, instanceStored.Name);
                currentSummary.StoreHandlerInstance.EndTime = DateTime.Now;

                currentSummary.StoreHandlerCategory.StartTime = DateTime.Now;
                // Categories and schedules must be saved before jobs, because SaveJobs and
                // SaveJobSchedules resolve CategoryId and ScheduleId from the Ids these saves
                // write back onto the same objects.
                SaveCategories(instanceStored.Id, instance.Categories);
                currentSummary.StoreHandlerCategory.EndTime = DateTime.Now;

	            currentSummary.StoreHandlerSchedule.StartTime = DateTime.Now;
	            SaveSchedules(instanceStored.Id, instance.Schedules);
	            currentSummary.StoreHandlerSchedule.EndTime =  DateTime.Now;

                // Records its own StoreHandlerJobs and StoreHandlerJobHistory intervals.
                SaveJobs(instanceStored.Id, instance.Jobs, instance.Schedules, instance.Categories);

                currentSummary.SyncInstance.StartTime = DateTime.Now;
                InstanceSynchronization(instance);
                currentSummary.SyncInstance.EndTime = DateTime.Now;
			}
        }

        private void InstanceSynchronization(Instance instance)
        {
            // Each synchronization has its own try, so a failure in one does not skip the next.
            // Only a requested cancellation stops the sequence.
            try
            {
                // Synchronize categories by instance
                ServiceFacade.Instance.InstanceService.SynchronizeCategories(instance.Id, instance.Categories);
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(Logger, exception, "Failure while synchronizing categories of {0} {1}", instance.Id, instance.Name);

                if (CancellOperationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The operation was cancelled in the store handler. Synchronize Categories");
                }
            }

            try
            {
                // Synchronize schedule by instance
                ServiceFacade.Instance.InstanceService.SynchronizeSchedules(instance.Id, instance.Schedules);
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(Logger, exception, "Failure while synchronizing schedules of {0} {1}", instance.Id, instance.Name);
                if (CancellOperationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The operation was cancelled in the store handler. Synchronize Schedules");
                }
            }

            try
            {
                // Synchronize jobs by instance
                ServiceFacade.Instance.JobService.SynchronizeJobs(instance.Id, instance.Jobs);
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(Logger, exception, "Failure while synchronizing jobs of {0} {1}", instance.Id, instance.Name);

                if (CancellOperationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The operation was cancelled in the store handler. Synchronize Jobs");
                }
            }
        }

	    /// <summary>
		/// Save schedules
		/// </summary>
		/// <param name="instanceId">Instance Id</param>
		/// <param name="schedules">Schedule collection</param>
		private void SaveSchedules(int instanceId, ICollection<Schedule> schedules)
	    {
			// A null collection is skipped. An empty one just logs "Saved 0/0".
			if (schedules == null)
			{
				Logger.DebugFormat("The instance {0} does not have schedules.", instanceId);
				return; 
			}

			int savedCount = 0;
			int errorCount = 0;
			foreach (var schedule in schedules)
			{
				try
				{
					schedule.InstanceId = instanceId;
					// The stored Id is written back so job schedules can later map
					// RemoteScheduleId to it.
					schedule.Id = ServiceFacade.Instance.InstanceService.SaveSchedule(schedule).Id;

					savedCount++;
				}
				catch (Exception exception)
				{
					errorCount++;

					ExceptionLogger.Log(Logger, exception, "Failure while storing the schedule {0}", schedule.RemoteId);

					// Example: the first three failures are logged and skipped. The fourth throws,
					// and any remaining schedules are not saved.
					if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
					{
						throw new OperationCanceledException("The operation was cancelled in the store handler. Save schedules");
					}
				}

			}

			Logger.VerboseFormat("Saved {0}/{1} schedules of instance {2}", savedCount, schedules.Count, instanceId);
		}

		/// <summary>
		/// Save categories
		/// </summary>
		/// <param name="instanceId">Instance Id</param>
		/// <param name="categories">Category collection</param>
		private void SaveCategories(int instanceId, ICollection<Category> categories)
	    {
			if (categories == null)
			{
				Logger.DebugFormat("The instance {0} does not have categories.", instanceId);
				return;
			}

			int savedCount = 0;
			int errorCount = 0;
			foreach (var category in categories)
			{
				try
				{
					category.InstanceId = instanceId;
					// Written back because SaveJobs resolves each job's CategoryId from these
					// objects.
					category.Id = ServiceFacade.Instance.InstanceService.SaveCategory(category).Id;

					savedCount++;
				}
				catch (Exception exception)
				{
					errorCount++;

					ExceptionLogger.Log(Logger, exception, "Failure while storing the category {0}", category.RemoteId);

					if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
					{
						throw new OperationCanceledException("The operation was cancelled in the store handler. Save categories");
					}
				}

			}

			Logger.VerboseFormat("Saved {0}/{1} categories of instance {2}", savedCount, categories.Count, instanceId);
		}

        private void SaveJobs(int instanceId, ICollection<Job> jobs, ICollection<Schedule> schedules, ICollection<Category> categories)
        {
            // With no jobs, no histories are stored and the job version is not increased.
            if (jobs == null)
            {
                Logger.DebugFormat("The instance {0} does not have jobs.", instanceId);
                return;
            }

            int savedCount = 0, errorCount = 0;
			// Histories from every job are gathered here and stored in one call after the loop.
			var jobHistories = new List<JobHistory>();

            currentSummary.StoreHandlerJobs.StartTime = DateTime.Now;

			foreach (var job in jobs)
            {
	            try
	            {
					job.InstanceId = instanceId;
		            try
		            {
						// Matches by category name first. If First finds no match it throws, and
						// the lookup falls back to RemoteCategoryId. If that also finds nothing,
						// the job counts as one error.
						job.CategoryId = categories.First(c => c.Name.Equals(job.Category)).Id;
		            }
		            catch (Exception)
		            {
						job.CategoryId = categories.First(c => c.RemoteId == job.RemoteCategoryId).Id;
		            }
					
					var storedJob = ServiceFacade.Instance.JobService.SaveJob(job);

					// An OperationCanceledException from this nested loop is caught by the catch
					// below as a single job error. It leaves the job loop only if cancellation was
					// requested or job errors exceed the limit.
					SaveJobSchedules(storedJob.Id, instanceId, job.Schedules, schedules);

			        JobSynchronization(job);

					// Only tags the histories. Storing waits until every job is done.
					jobHistories.AddRange(ProcessJobHistory(instanceId, storedJob.Id, job.Histories));

					// Counted only if every step for the job succeeded, although SaveJob may
					// already have stored it.
					savedCount++;
	            }
	            catch (Exception exception)
	            {
		            errorCount++;
		            ExceptionLogger.Log(Logger, exception, "Failure while storing the job {0}", job.RemoteId);

		            if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
		            {
			            throw new OperationCanceledException("The operation was cancelled in the store handler. Save jobs");
		            }
	            }
            }
            currentSummary.StoreHandlerJobs.EndTime = DateTime.Now;

            currentSummary.StoreHandlerJobHistory.StartTime = DateTime.Now;
            // Cancellation passes straight through. Other errors share the job loop's errorCount,
            // so after three job failures a history failure aborts.
            try
		    {
			    SaveJobHistories(instanceId, jobHistories);
		    }
		    catch (OperationCanceledException)
		    {
			    throw;
		    }
            catch (Exception exception)
            {
	            errorCount++;
                ExceptionLogger.Log(Logger, exception, "Failure while storing job histories of instance {0}",  instanceId);

	            if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
	            {
		            throw new OperationCanceledException("The operation was cancelled in the store handler. Save jobs - Save job history");
	            }
            }
            currentSummary.StoreHandlerJobHistory.EndTime = DateTime.Now;

            // The job version is raised only when at least one job was stored completely.
            if (savedCount > 0)
            {
                // Notify change in jobs store
                ServiceFacade.Instance.CollectorService.IncreaseCollectedJobVersion();
            }
			Logger.VerboseFormat("Saved {0}/{1} jobs of instance {2}", savedCount, jobs.Count, instanceId);
		}

        #region Job Methods
        /// <summary>
        ///     Synchronizes the job data.
        /// </summary>
        /// <param name="job">Job to synchronize data.</param>
		private void JobSynchronization(Job job)
        {
            // A failure is logged and the job still counts as saved, unless cancellation was
            // requested.
            try
            {
                // Synchronize job schedules by job
                ServiceFacade.Instance.JobService.SynchronizeJobSchedules(job.Id, job.InstanceId, job.Schedules);
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(Logger, exception, "Failure while synchronizing job schedules of {0} {1}", job.Id, job.Name);

                if (CancellOperationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The operation was cancelled in the store handler operation. Synchronize Job Schedules");
                }
            }            
        }

        private void SaveJobSteps(int jobId, ICollection<JobStep> jobSteps)
        {
            if (jobSteps == null)
            {
                Logger.DebugFormat("The job {0} does not have steps.", jobId);
                return;
            }

            int savedCount = 0, errorCount = 0;
            foreach (var jobStep in jobSteps)
            {
                try
                {
                    // Links each step to the stored job Id before saving.
                    jobStep.JobId = jobId;
                    ServiceFacade.Instance.JobService.SaveJobStep(jobStep);

                    savedCount++;
                }
                catch (Exception exception)
                {
                    errorCount++;
                    ExceptionLogger.Log(Logger, exception, "Failure while storing the job step {0}", jobStep.RemoteId);

                    if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
                    {
                        throw new OperationCanceledException("The operation was cancelled in the store handler. Save job steps");
                    }
                }
            }
            Logger.VerboseFormat("Saved {0}/{1} steps of job {2}", savedCount, jobSteps.Count, jobId);
        }

        private void SaveJobSchedules(int jobId, int instance_id, ICollection<JobSchedule> jobSchedules, ICollection<Schedule> schedules)
		{
			if (jobSchedules == null)
			{
				Logger.DebugFormat("The job {0} does not have schedules.", jobId);
				return;
			}

			int savedCount = 0, errorCount = 0;
			foreach (var jobSchedule in jobSchedules)
			{
				try
				{
					jobSchedule.JobId = jobId;

					// Uses the Id that SaveSchedules wrote back, matched by remote schedule id.
					// With no match First throws and the entry counts as an error.
					jobSchedule.ScheduleId = schedules.First(s => s.RemoteId == jobSchedule.RemoteScheduleId).Id;
					ServiceFacade.Instance.JobService.SaveJobSchedule(jobSchedule, instance_id);

					savedCount++;
				}
				catch (Exception exception)
				{
					errorCount++;

					// This log does not identify which job schedule failed.
					ExceptionLogger.Log(Logger, "Failure while storing the job schedule.", exception);

					if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
					{
						throw new OperationCanceledException("The operation was cancelled in the store handler. Save job schedule");
					}
				}
			}

			Logger.VerboseFormat("Saved {0}/{1} schedules of job {2}", savedCount, jobSchedules.Count, jobId);
        }

        private IEnumerable<JobHistory> ProcessJobHistory(int instanceId, int jobId, IEnumerable<JobHistory> jobHistories)
        {
            if (jobHistories == null)
            {
                Logger.DebugFormat("The job {0} does not have histories.", jobId);
	            // An empty array lets the caller's AddRange proceed unchanged.
	            return new JobHistory[0];
            }

            // Sets the ids on the original history objects and returns those same objects in a new
            // collection.
            ICollection<JobHistory> histories = new System.Collections.ObjectModel.Collection<JobHistory>();
            foreach (var history in jobHistories)
            {
                history.InstanceId = instanceId;
                history.JobId = jobId;

                histories.Add(history);
            }

	        return histories;
        }

        /// <summary>
        ///     Stores job histories. Method handles and logs exceptions.
        /// </summary>
        /// <param name="instanceId">Job's instance.</param>
        /// <param name="jobHistories">Job histories to be stored.</param>
		private void SaveJobHistories(int instanceId, ICollection<JobHistory> jobHistories)
        {
            try
            {
                ServiceFacade.Instance.JobService.SaveJobHistory(jobHistories, null);
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(Logger, exception, "Failure while storing job histories of instance {0}.", instanceId);
                // Errors other than cancellation are swallowed here, so the caller's generic catch
                // does not see them.
                if (CancellOperationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The operation was cancelled in the store handler. Save job history");
                }
            }
            // Raised after every call, even when the list was empty or the save failed and was
            // swallowed.
            ServiceFacade.Instance.CollectorService.IncreaseCollectedJobHistoryVersion();
		}
        #endregion
        #endregion
    }

}
