/*
 * Runs one instance through a chain of handlers on a background task and logs how long each stage
 * took. The constructor links a processor handler, a store handler and an alert handler, all built
 * from the same DAO provider. DigestInstance queues ProcessInstance with Task.Factory.StartNew.
 * ProcessInstance creates a DigesterSummary, times the whole chain into its Total interval, and
 * logs it. Handlers get the summary by ref and record their own intervals in it. Errors from the
 * chain are logged, not rethrown, so the task completes normally unless the token is cancelled
 * before it starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;


namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{

    public class Digester
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger logger = Logger.GetLogger(typeof(Digester));

        private DataHandler rootHandler;

        public Digester(IDAOProvider provider)
        {
            var alertHandler = new AlertHandler(provider.GetAlertRuleDAO());
            var storeHandler = new StoreHandler(provider) { NextHandler = alertHandler };
            // Order matters: the processor must run before the store, because the store branches
            // on the Status the processor sets.
            rootHandler = new ProcesorHandler(provider) { NextHandler = storeHandler };
        }

        public Task DigestInstance(Instance instance, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => ProcessInstance(instance, cancellationToken), cancellationToken);
        }
        
        private void ProcessInstance(Instance instance, CancellationToken cancellationToken)
        {
            using (logger.DebugCall("ProcessInstance"))
            {
                // A null instance is logged and skipped rather than thrown, so the task still
                // completes.
                if (instance == null)
                {
                    logger.Error(Domain.Messages.DigestNullInstance);
                    return;
                }

                try
                {
                    DigesterSummary summary = new DigesterSummary { InstanceId = instance.Id, InstanceName = instance.Name };
                    summary.Total.StartTime = DateTime.Now;

                    // Returns only after every linked handler has run, or after one throws.
                    rootHandler.Handle(instance, cancellationToken, ref summary);

                    summary.Total.EndTime = DateTime.Now;

                    summary.PrintInfo();
                }
                catch (OperationCanceledException exception)
                {
                    ExceptionLogger.Log(logger, $"The operation was cancelled for the instance {instance.Id}", exception);
                }
                catch (Exception exception)
                {
                    ExceptionLogger.Log(logger, Domain.Messages.DigestFailure, exception);
                }
            }
        }

    }
}
