/*
 * Holds how many batches run and how many instances each may take. When automatic mode is on,
 * ReConfigureIfAutomaticEnabled replaces both values based on the processor count.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector {
    public class CollectorConfiguration {
        public uint NumberOfBatches { get; set; }
        public uint NumberOfInstancesPerBatche { get; set; }
        private static readonly Logger Logger = Logger.GetLogger(typeof(CollectorConfiguration));
        public bool IsAutomaticConfiguration { get; set; }

        /// <summary>
        /// Configures the collector if the autmatic option is selected
        /// </summary>
        public void ReConfigureIfAutomaticEnabled() {
            // In manual mode the configured values are left unchanged.
            if (!IsAutomaticConfiguration) {
                return;
            }

            try {
                var processors = Environment.ProcessorCount;
                // Two batches per processor, each of two instances: 4 processors give 8 batches of
                // 2, 16 instances in total.
                NumberOfBatches = (uint)(processors * 2);
                NumberOfInstancesPerBatche = 2;

                Logger.InfoFormat("Max Batches {0} and Instance per Batch {1}", NumberOfBatches, NumberOfInstancesPerBatche);
            }
            catch (Exception ex) {
                Logger.ErrorFormat("Error in the reconfiguration process. [{0}]", ex.Message);
            }
        }
    }
}
