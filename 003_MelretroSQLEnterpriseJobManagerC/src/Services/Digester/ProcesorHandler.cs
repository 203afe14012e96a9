/*
 * First link of the digest chain, which edits the collected Instance and its Jobs in place before
 * StoreHandler persists them. It derives the instance status from the connection exception the
 * instance carries, marks the agent status unknown when the instance is not online, and counts
 * jobs and failed jobs. It copies each job's latest run duration out of its history, then passes
 * the same instance and summary on to the next handler. An error on one job is logged and that job
 * is skipped. If cancellation has been requested by then, the whole pass stops with
 * OperationCanceledException.
 */
using System;
using System.Linq;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{
    public class ProcesorHandler : DataHandler
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(ProcesorHandler));
        private readonly IDAOProvider daoProvider;

        public ProcesorHandler() : base()
        { 
                
        }

        public ProcesorHandler(IDAOProvider daoProvider) : this()
        {
            this.daoProvider = daoProvider;
        }

        public override void Handle(Instance instance, CancellationToken cancellationToken, ref DigesterSummary summary)
        {
            // Kept on the base class so the per-job catch in ProcessInstanceData can check it.
            CancellOperationToken = cancellationToken;

            if (instance == null) 
            {
                throw new ServiceException(Domain.Messages.NotNullInstance);
            }

            using (Logger.DebugCall("Procesor Handle"))
            {
                Logger.DebugFormat("Procesor Handler for instance: {0} {1}",instance.Id,instance.Name);
                ProcessInstanceData(instance);
            }
 
            // Runs outside the debug scope and only if ProcessInstanceData did not throw.
            // StoreHandler then reads the Status set here to choose between a status update and a
            // full save.
            NextHandle(instance, cancellationToken, ref summary);
        }

        #region Method to process the instance
        private void ProcessInstanceData(Instance instance)
        {
            SetInstanceStatus(instance);
            // Must follow SetInstanceStatus because it reads the Status that call just set.
            SetAgentStatus(instance);


            // When Jobs is null, NumberJobs and NumberJobsFailure keep whatever values they
            // already had.
            if (instance.Jobs != null)
            {
                instance.NumberJobs = instance.Jobs.Count;
                // Reset before counting so the value reflects only this pass.
                instance.NumberJobsFailure = 0;

                foreach (var job in instance.Jobs)
                {
	                try
	                {
		                ProcessJobData(job);
						
						// The failure count reads LastRunOutcome, which SetLastRunValues never
						// sets, so it depends on what the job already carried. Example: 5 jobs, 2
						// with outcome Failed, gives NumberJobs 5 and NumberJobsFailure 2.
						if (job.JobRunDetails != null)
						{
							if (job.JobRunDetails.LastRunOutcome == RunOutcome.Failed)
							{
								instance.NumberJobsFailure = instance.NumberJobsFailure + 1;
							}
						}
	                }
	                catch (Exception exception)
	                {
		                ExceptionLogger.Log(Logger, exception, "Failure while processing job {0} {1}",
			                job.RemoteId, job.Name);

		                // Other errors only skip the job. It stays in NumberJobs but is not
		                // counted as a failure.
		                if (CancellOperationToken.IsCancellationRequested)
		                {
			                throw new OperationCanceledException(
				                "The operation was cancelled in the processor handler");
		                }
	                }
                }

            }
            
        }

        #region instance methods
        /// <summary>
        /// Method to set the instance status based on the exception generated at trying to connect to instance
        /// </summary>
        /// <param name="instance">Instance</param>
        public void SetInstanceStatus(Instance instance)
        {
            if (instance == null)
            {
                Logger.Error("Is not possible set the instance status since the instance object is null");
                return;
            }

            // Having no connection exception is what marks an instance Online. StatusText is then
            // just the enum name.
            if (instance.InstanceConnectionException == null)
            {
                instance.Status = InstanceStatus.Online;
                instance.StatusText = instance.Status.ToString();
                return;
            }

            // Error codes not listed below, and exceptions that are not CoreException, both become
            // GeneralError.
            if (instance.InstanceConnectionException is CoreException)
            {
                CoreException cex = instance.InstanceConnectionException as CoreException;
                switch (cex.ErrorCode)
                {
                    case (int)CoreErrorCode.SqlServerConnectionFailure:
                        instance.Status = InstanceStatus.ConnectionFailure;
                        break;
                    case (int)CoreErrorCode.SqlVersionNotSupported:
                        instance.Status = InstanceStatus.VersionNotSupported;
                        break;
                    case (int)CoreErrorCode.SqlServerAuthFailure:
                        instance.Status = InstanceStatus.AuthenticationFailure;
                        break;
                    case (int)CoreErrorCode.GeneralError:
                        instance.Status = InstanceStatus.GeneralError;
                        break;
                    default:
                        instance.Status = InstanceStatus.GeneralError;
                        break;
                }
                
                // Also replaces StatusText with the exception message, so failed instances show
                // the message rather than the status name.
                LogExceptionInstance(instance);
            }
            else {
                instance.Status = InstanceStatus.GeneralError;
                LogExceptionInstance(instance);
            }
        }

        /// <summary>
        /// Method to set the agent status value
        /// </summary>
        /// <param name="instance">Instance</param>
        public void SetAgentStatus(Instance instance)
        {
            // For online instances AgentStatus is left as it was collected.
            if (instance.Status != InstanceStatus.Online)
            {
                instance.AgentStatus = AgentStatus.Unknown;
            }
        }


        /// <summary>
        /// Method to log the exception generated by the instance
        /// </summary>
        /// <param name="instance">Instance object</param>
        private void LogExceptionInstance(Instance instance)
        {
            if (instance.InstanceConnectionException == null)
            {
                Logger.Info("No exception object to log");
                return;
            }

            Logger.ErrorFormat("Instance error: Id [ {0} ] Name [ {1} ] Status [ {2} ] Message [ {3} ]", instance.Id,
                instance.Name, instance.Status.ToString(), instance.InstanceConnectionException.Message);
            ExceptionLogger.Log(instance.InstanceConnectionException);

            instance.StatusText = instance.InstanceConnectionException.Message;
        }

        #endregion
        #region job methods

        /// <summary>
		/// Process the job data 
		/// </summary>
		/// <param name="job">Job to process</param>
		private void ProcessJobData(Job job)
        {
            SetLastRunValues(job);
        }

        /// <summary>
        /// Job last run data
        /// </summary>
        /// <param name="job">Job</param>
        private void SetLastRunValues(Job job)
        {
            // Jobs without history keep their existing JobRunDetails, which may be null.
            if (job.Histories == null || job.Histories.Count == 0)
            {
                return;
            }

            if (job.JobRunDetails == null)
            {
                // Created before the lookup, so a job with no step-0 history still ends with an
                // empty JobRunDetails.
                job.JobRunDetails=new JobRunDetails();
            }

            JobHistory last = GetLastJobHistory(job.Histories);
            if (last == null) {
                return;
            }

            job.JobRunDetails.LastRunDuration = last.RunDuration;
        }

        /// <summary>
        /// Retrieves the latest job history instance with step_id == 0.
        /// </summary>
        /// <param name="histories">Job history collection</param>
        /// <returns></returns>
        private JobHistory GetLastJobHistory(System.Collections.Generic.IEnumerable<JobHistory> histories)
        {
            // Keeps only entries whose RemoteStepId is 0.
            var onlyInstanceHistory = histories.Where(h => h.RemoteStepId == 0).ToList();
            if (onlyInstanceHistory.Count == 0)
            {
                return null;
            }
            // Takes the entry with the highest Run, and the first one on a tie. Example: Run
            // values 3, 7, 7 return the first entry with 7.
            JobHistory history = onlyInstanceHistory
                .Where(h => h.Run == onlyInstanceHistory.Max(i => i.Run)).First();

            return history;
        }
        #endregion
        #endregion
    }
}
