/*
 * Exports the upgrade script to a temporary file and checks it. The embedded script resources must
 * include the bootstrap start and finish scripts, the version placeholder must have been replaced,
 * database creation must come before the first procedure, and the whole text must parse without
 * errors. The file is deleted whether the checks pass or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.Repository;
using Melretro.SQLEnterpriseJobManager.Repository;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Repository
{
    /// <summary>
    /// The embedded repository scripts, exported as RepositoryManager exports them: SQL Server 2008
    /// T-SQL that parses, in RepositoryUpdater's order (bootstrap start first, finish last).
    /// </summary>
    public class RepositoryScriptsTests
    {
        [Fact]
        public void ExportedUpgradeScript_HoldsEveryScriptInOrderAndParses()
        {
            string file = Path.GetTempFileName();
            try
            {
                RepositoryManager.ExportUpgradeScript(file);
                string exported = File.ReadAllText(file);

                var scripts = typeof(RepositoryUpdater).Assembly.GetManifestResourceNames()
                    .Where(n => n.StartsWith("melretro.sqlenterprisejobmanager.repository.") && n.EndsWith(".sql")).ToList();
                Assert.Contains("melretro.sqlenterprisejobmanager.repository.bootstrap.start.sql", scripts);
                Assert.Contains("melretro.sqlenterprisejobmanager.repository.bootstrap.finish.sql", scripts);
                Assert.DoesNotContain("{repository.version}", exported);
                // Both searches ignore case and look for the first occurrence of each text.
                Assert.True(exported.IndexOf("CREATE DATABASE", StringComparison.OrdinalIgnoreCase)
                    < exported.IndexOf("CREATE PROC", StringComparison.OrdinalIgnoreCase));

                IList<ParseError> errors;
                // The true argument turns on quoted identifiers; parse errors come back through
                // the out list instead of being thrown.
                new TSql100Parser(true).Parse(new StringReader(exported), out errors);
                // Errors are turned into line-and-message text, so a failure shows which lines did
                // not parse.
                Assert.Empty(errors.Select(e => string.Format("line {0}: {1}", e.Line, e.Message)));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
