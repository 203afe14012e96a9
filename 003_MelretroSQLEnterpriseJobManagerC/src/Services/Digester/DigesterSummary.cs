using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{
    /// <summary>
    /// Holds the start and end times of each digest stage for one instance. PrintInfo writes them
    /// to the log.
    /// </summary>
    public class DigesterSummary
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger logger = Logger.GetLogger(typeof(DigesterSummary));


        /// <summary>
        /// Instance Identifier
        /// </summary>
        public int InstanceId { get; set; }

        /// <summary>
        /// Instance name
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// Store Handler time
        /// </summary>
        public DigesterIntervalTime StoreHandler { get; set; }

        /// <summary>
        /// Store Handler Jobs Time
        /// </summary>
        public DigesterIntervalTime StoreHandlerJobs { get; set; }

		/// <summary>
		/// Store Handler Instance Time
		/// </summary>
		public DigesterIntervalTime StoreHandlerInstance { get; set; }

		/// <summary>
		/// Store Handler Job History Time
		/// </summary>
		public DigesterIntervalTime StoreHandlerJobHistory { get; set; }

		/// <summary>
		/// Store Handler Category Time
		/// </summary>
		public DigesterIntervalTime StoreHandlerCategory { get; set; }

		/// <summary>
		/// Store Handler Schedule Time
		/// </summary>
		public DigesterIntervalTime StoreHandlerSchedule { get; set; }

		/// <summary>
		/// Alert Handler time
		/// </summary>
		public DigesterIntervalTime AlertHandler { get; set; }

        /// <summary>
        /// Synchronize Instance time
        /// </summary>
        public DigesterIntervalTime SyncInstance { get; set; }

        /// <summary>
        /// Total Digester Instance Process time
        /// </summary>
        public DigesterIntervalTime Total { get; set; }

        /// <summary>
        /// Every interval is created up front, so a stage that never runs (an offline instance
        /// skips saving) still prints an elapsed value instead of failing on null.
        /// </summary>
        public DigesterSummary()
        {
            StoreHandler = new DigesterIntervalTime();
            StoreHandlerJobs = new DigesterIntervalTime();
			StoreHandlerInstance = new DigesterIntervalTime();
			StoreHandlerJobHistory = new DigesterIntervalTime();
			StoreHandlerCategory = new DigesterIntervalTime();
			StoreHandlerSchedule = new DigesterIntervalTime();
			AlertHandler = new DigesterIntervalTime();
            SyncInstance = new DigesterIntervalTime();
            Total = new DigesterIntervalTime();
        }

        public void PrintInfo()
        {
            using (logger.InfoCall($"Digester process [{InstanceId}][{InstanceName}] Total {Total.Elapsed}"))
            {
                // The argument order differs from the property order; keep placeholders and
                // arguments paired when editing.
                logger.InfoFormat("Store handler: categories: [{0}] schedule: [{1}] jobs: [{2}] job history: [{3}] Sync instance: [{4}] Instance: [{5}] Total: [{6}]", StoreHandlerCategory.Elapsed, StoreHandlerSchedule.Elapsed, StoreHandlerJobs.Elapsed, StoreHandlerJobHistory.Elapsed, SyncInstance.Elapsed, StoreHandlerInstance.Elapsed, StoreHandler.Elapsed);
                logger.InfoFormat("Alert handler: Total : [{0}]", AlertHandler.Elapsed);
            }
        }
    }
}
