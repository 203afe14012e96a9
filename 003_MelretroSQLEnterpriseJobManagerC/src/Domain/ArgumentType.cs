namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// nVarChar is 0 and is the default; values run 0 to 3 in declared order.
    /// </summary>
    public enum ArgumentType
    {
        nVarChar, //Char, VarChar, NChar, NVarChar
        sqlInt,
        sqlBool,
        SQLEJMgInt
    }
}
