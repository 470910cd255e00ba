/*
 * Checks Access input end to end: the program runs as its own process on a copy of fruit.mdb, and
 * the SQLite file it writes is compared with FruitTables. AssertFruitTables is shared with
 * SqlServerTests, which points it at an .mdf instead.
 */
using System.Linq;
using Xunit;

namespace MdbConverter.Tests
{
    public class AccessTests
    {
        /// <summary>
        /// Kept in ascending name order because the query sorts by name and Assert.Equal compares
        /// the two sequences position by position, so a missing, extra or out-of-order table fails.
        /// </summary>
        internal static readonly (string Table, int Rows)[] FruitTables = { ("Dried", 12), ("Fruit", 37), ("Fruit Salad", 18), ("Muffin/Bread", 13), ("Veggie Salad", 4) };

        /// <summary>Asserts that file holds fruit.mdb's user tables and rows, and nothing else.</summary>
        internal static void AssertFruitTables(string file)
        {
            var tables = ProgramRun.Query(file, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]);
            Assert.Equal(FruitTables.Select(t => t.Table), tables);
            foreach (var (table, rows) in FruitTables)
                Assert.Equal(rows, ProgramRun.Query(file, string.Format("SELECT * FROM [{0}]", table)).Rows.Count);
        }

        [Fact]
        public void MdbBecomesSqliteWithItsTablesAndRowsOnly()
        {
            using (var run = new ProgramRun())
            {
                string source = run.CopySample("fruit.mdb");
                Assert.Equal(0, run.Run(source).ExitCode);
                string sqlite = run.PathOf("fruit.sqlite");
                AssertFruitTables(sqlite);

                var fruit = ProgramRun.Query(sqlite, "SELECT * FROM [Fruit]");
                // Column names must match the source in order and spelling exactly, and
                // Convert.ToInt64 accepts whatever numeric type Vit A reads back as.
                Assert.Equal(new[] { "Fruit", "Fiber", "Fat", "Protien", "Sugar", "Vit A", "Vit C", "Vit B1", "Vit B2", "Vit B6", "Vit E" },
                    fruit.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(420L, System.Convert.ToInt64(fruit.Select("Fruit = 'Apricot'").Single()["Vit A"]));
            }
        }
    }
}
