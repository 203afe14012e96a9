/*
 * Feeds scripts to SqlParser.Parse with GO as the separator and compares the trimmed batches. The
 * cases cover separator lines with spaces, any case and trailing comments, words that merely begin
 * with GO, and separators that would otherwise leave empty batches.
 */
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Common
{
    /// <summary>
    /// SqlParser splits repository scripts into the batches RepositoryUpdater runs one by one.
    /// </summary>
    public class SqlParserTests
    {
        private static string[] Batches(string sql)
        {
            return SqlParser.Parse(sql, "GO").Select(b => b.ToString().Trim()).ToArray();
        }

        [Fact]
        public void SplitsOnGoLinesAndDropsTheSeparators()
        {
            // The second separator is lowercase, indented and followed by a line comment, yet it
            // still ends batch b.
            string sql = "CREATE TABLE a (id int)\r\nGO\r\nCREATE TABLE b (id int)\r\n  go  -- end of b\r\nSELECT 1\r\nGO";

            Assert.Equal(new[] { "CREATE TABLE a (id int)", "CREATE TABLE b (id int)", "SELECT 1" }, Batches(sql));
        }

        [Fact]
        public void KeepsStatementsThatOnlyStartWithGo()
        {
            string sql = "IF 1 = 1 GOTO done\nSELECT 1\ndone:\nSELECT 2\nGO\n";

            // GOTO within a line is statement text, not a separator, so the whole script stays one
            // batch.
            Assert.Equal(new[] { "IF 1 = 1 GOTO done\nSELECT 1\ndone:\nSELECT 2" }, Batches(sql));
        }

        [Fact]
        public void RepeatedSeparatorsMakeNoEmptyBatch()
        {
            string sql = "GO\nSELECT 1\nGO\nGO\n/* note */ GO\nSELECT 2";

            Assert.Equal(new[] { "SELECT 1", "SELECT 2" }, Batches(sql));
        }
    }
}
