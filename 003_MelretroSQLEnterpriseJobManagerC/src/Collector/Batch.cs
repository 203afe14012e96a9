/*
 * Collects remote instance data for a list of connections one after another. Each call is timed
 * into a BatchSummary, OnDataReadyToDigest is raised with every result, and OnCompleted is raised
 * once the list is done, after the summary is logged. DAO failures are stored on the returned
 * Instance instead of stopping the loop. The connection list and the summary exist only while
 * StartCollecting runs, and IsColletingInstance reads both to tell whether an instance is still
 * pending in the current batch.
 */
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions.Collector;
using System;
using System.Collections.Generic;
using System.Linq;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector {
    public class Batch {
        private static readonly Logger Logger = Logger.GetLogger(typeof(Batch));

        private readonly IInstanceDAO instanceDao;

        public Batch(IInstanceDAO instanceDao) {
            this.instanceDao = instanceDao;
            IsBusy = false;
        }

        public event EventHandler<BatchArgs> OnDataReadyToDigest;

        public event EventHandler<BatchArgs> OnCompleted;

        public int BatchId { get; set; }

        public bool IsBusy { get; set; }

        public uint MaxNumberOfInstances { get; set; }

        private IList<InstanceConnection> currentConnections;

        private BatchSummary summary;

        public void StartCollecting(IList<InstanceConnection> connections) {
            if (connections == null) {
                throw new InvalidDataCollectorConfigurationException(Messages.InvalidBatchTask);
            }

            // A list larger than MaxNumberOfInstances is refused. Because that property starts at
            // zero, it must be set before any non-empty list is accepted.
            if (connections.Count > MaxNumberOfInstances) {
                throw new InvalidDataCollectorConfigurationException(Messages.InvalidBatchTask);
            }

            IsBusy = true;
            currentConnections = connections;
            LogStartParams();
            summary = new BatchSummary {BatchId = BatchId};
            foreach (var connection in currentConnections) {
                var instanceDuration = new InstanceCollectedSummary {StarTime = DateTime.Now};
                var result = GetRemoteInstance(connection);
                instanceDuration.EnDateTime = DateTime.Now;
                instanceDuration.CollectionFails = result.InstanceConnectionException != null;
                instanceDuration.InstanceId = result.Id;
                instanceDuration.InstanceName = result.Name;
                // The summary entry is added before handlers run, so during OnDataReadyToDigest
                // IsColletingInstance already reports this instance as no longer pending.
                summary.AddSummary(instanceDuration);
                OnDataReadyToDigest?.Invoke(this, new BatchArgs {BatchId = BatchId, ResultInstance = result});
            }
            summary.Print();
            OnCompleted?.Invoke(this, new BatchArgs {BatchId = BatchId});
            IsBusy = false;
            // Clearing these makes IsColletingInstance return false for every id once the batch
            // has finished.
            currentConnections = null;
            summary = null;
        }

        private void LogStartParams() {
            var connectionIds = string.Empty;
            foreach (var connection in currentConnections) {
                connectionIds += $"[ Id={connection.Id} | Name={connection.Name} | GroupId={connection.ScheduledSeconds} ]";
            }

            Logger.Debug($"Start Batch {BatchId} Instances list: {connectionIds}");
        }

        /// <summary>
        /// A null DAO result is turned into a DAOException, and the exception (or its inner
        /// exception) is kept on the Instance. The finally block copies the connection's identity
        /// fields onto whichever object is returned, so failed results still carry the right Id and
        /// Name. Exceptions other than DAOException are not caught here.
        /// </summary>
        private Instance GetRemoteInstance(InstanceConnection connection) {
            var instance = new Instance();
            try {
                instance = instanceDao.GetRemoteInstanceData(connection);
                if (instance == null) {
                    throw new DAOException("Error getting the remote instance data");
                }
            }
            catch (DAOException ex) {
                // This is null only when the DAO returned null; if the DAO threw, the initial
                // empty Instance is still assigned.
                if (instance == null) {
                    instance = new Instance();
                }
                instance.InstanceConnectionException = ex.InnerException ?? ex;
            }
            finally {
                instance.Id = connection.Id;
                instance.ScheduledSeconds = connection.ScheduledSeconds;
                instance.Name = connection.Name;
                instance.Owner = connection.Owner;
                instance.Location = connection.Location;
            }
            return instance;
        }

        /// <summary>
        /// True only while the id is in the running batch's list and has no summary entry yet. With
        /// ids 1, 2, 3 and id 1 done, id 1 gives false and id 2 gives true.
        /// </summary>
        public bool IsColletingInstance(int instanceId) {
            if(currentConnections == null) {
                return false;
            }

            if (currentConnections.Count == 0) {
                return false;
            }

            var exist = currentConnections.Count(connection => connection.Id == instanceId) > 0;
            var processedInstance = summary != null && summary.IsInstanceProccessed(instanceId);
            return exist && !processedInstance;
        }
    }
}
