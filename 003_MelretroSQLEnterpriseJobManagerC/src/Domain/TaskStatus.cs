namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Every value is explicit, so moving members keeps their numbers, but renumbering changes what
    /// stored values mean. Created = 0 is the default.
    /// </summary>
    public enum TaskStatus
    {
        ///<summary>
        ///Default state of the task when it is first created.
        ///</summary>
        Created = 0 ,
        /// <summary>
        /// Disabled = 1 sits between Created and Ready, and Scheduled = 8 follows Faulted; new
        /// states should take 9 onward.
        /// </summary>
        Disabled = 1,
        ///<summary>
        ///Task is waiting to be activated and scheduled to run. All tasks which
        ///have not been scheduled are in the “ready” state. This includes tasks
        ///which are scheduled when their antecedent is non-ready.
        ///</summary>
        Ready = 2,
        ///<summary>
        ///Status after the task has been scheduled, until completion of all related
        ///actions.
        ///</summary>
        Running = 3,
        ///<summary>
        ///Status after the task has completed its main body and is waiting for
        ///any child tasks created with the AttachedParent flag to complete.
        ///</summary>
        WaitingForChildrenToComplete = 4,
        ///<summary>
        ///Status reached after a task has completed all post-execution actions,
        ///for example, if there were continuations scheduled on the task.
        ///</summary>
        RanToCompletion = 5,
        ///<summary>
        ///Status reached after a task has ended as the result of cancellation.
        ///</summary>
        Canceled = 6,
        ///<summary>
        ///Status reached after a task has ended due to an unhandled exception.
        ///</summary>
        Faulted = 7,
        ///<summary>
        ///This used for Job with a JobSchedules
        ///</summary>
        Scheduled =8,
        ///<summary>
        ///Task missed its run because the computer was shut down.
        ///</summary>
        MissingShutDown = 9,
        ///<summary>
        ///Task definition is broken and cannot run.
        ///</summary>
        Broken = 10
    }
}
