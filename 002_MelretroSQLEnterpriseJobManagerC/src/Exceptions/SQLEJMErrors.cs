namespace Melretro.SQLEnterpriseJobManager.Common.Exceptions
{
    /// <summary>
    /// Error codes of the web service. SVC_GENERIC_INSTANCE_ERROR is the code given to exceptions
    /// that carry none (the 10001 of JsonExceptionWrapper); the "doesn't exist" codes, which the
    /// error handler answers with 404, lie above the Core range (10001 to 20000).
    /// </summary>
    public enum SQLEJMErrors
    {
        SVC_GENERIC_INSTANCE_ERROR = 10001,

        SVC_GLOBAL_OBJECT_DOESNT_EXISTS = 20001,
        SVC_GLOBAL_SQLONLINE_OBJECT_DOESNT_EXISTS = 20002,
        SVC_GLOBAL_SQLONLINE_JOB_DOESNT_EXISTS = 20003,
        SVC_GLOBAL_OBJECT_WITH_FILTERS_DOESNT_EXISTS = 20004
    }
}
