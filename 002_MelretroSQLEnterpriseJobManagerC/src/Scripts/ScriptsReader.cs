namespace Melretro.SQLEnterpriseJobManager.Common.Scripts
{
    using Melretro.SQLEnterpriseJobManager.Common.Helpers;

    /// <summary>
    /// Gives the T-SQL scripts embedded in this assembly (Scripts/NAME.sql) by name.
    /// </summary>
    public static class ScriptsReader
    {
        private const string ResourcePrefix = "Melretro.SQLEnterpriseJobManager.Common.Scripts.";

        /// <summary>
        /// The text of the script, e.g. GetScript("IsSysAdmin"); an unknown name throws
        /// ApplicationException.
        /// </summary>
        public static string GetScript(string name)
        {
            return ResourceHelper.GetEmbeddedResource(typeof(ScriptsReader).Assembly, ResourcePrefix + name + ".sql");
        }
    }
}
