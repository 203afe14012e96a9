namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Constants
{
    /// <summary>
    /// Result of an action on an instance, sent to clients as the int ErrorCode of
    /// SQLInstanceConnectionStatus. Success is 0, so an unset code reads as success.
    /// </summary>
    public enum ActionResults
    {
        Success = 0,
        SuccessWithWarning = 1,
        NoPreRequisitesMet = 2,
        NoPermission = 3,
        Failed = 4,
    }
}
