namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{
    using System;
    using System.Threading;

    using Melretro.SQLEnterpriseJobManager.Core.Domain;

    /// <summary>
    /// A link in a chain of handlers; each Handle is expected to call NextHandle when it is done so
    /// the instance moves on to the next handler.
    /// </summary>
    public abstract class DataHandler
    {
        /// <summary>
        /// Handles the specified instance.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public abstract void Handle(Instance instance, CancellationToken cancellationToken, ref DigesterSummary summary);

        /// <summary>
        /// Gets or sets the next handler.
        /// </summary>
        /// <value>The next handler.</value>
        public DataHandler NextHandler { get; set; }

        /// <summary>
        /// The cancell operation token
        /// </summary>
        public CancellationToken CancellOperationToken { get; set; }

        /// <summary>
        /// Nexts the handle.
        /// </summary>
        /// <param name="instance">The instance.</param>
        protected void NextHandle(Instance instance, CancellationToken cancellationToken, ref DigesterSummary summary)
        {
            CancellOperationToken = cancellationToken;
            if (NextHandler != null)
            {
                // Cancellation is checked only when there is a next handler, so the last handler
                // in the chain finishes without this check.
                if(CancellOperationToken.IsCancellationRequested)
                    throw new OperationCanceledException("The operation was cancelled");

                NextHandler.Handle(instance, CancellOperationToken, ref summary);
            }

        }
    }

    #region Digester Summary
    public class DigesterIntervalTime
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Gives a meaningless value if EndTime was never set, for example when the handler threw
        /// before finishing.
        /// </summary>
        public TimeSpan Elapsed
        {
            get { return (EndTime - StartTime); }
        }
    }

    #endregion
}
