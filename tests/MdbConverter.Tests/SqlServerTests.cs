/*
 * Tests .mdf as both output and input. The cases are fruit.mdb to .mdf, .mdf back to SQLite,
 * keeping earlier outputs as .old, skipping obsolete data, adding foreign keys listed in
 * InfoTableRelations, and the exact T-SQL of GetCreateTableSql. Several facts call
 * SQLServerConverter inside the test process, so its databases enter SqlConnection's process-wide
 * list. The program then reads the file in a process of its own through SqlServerReader.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MdbConverter.Tests
{
    /// <summary>Conversions to and from .mdf. Here an .mdf is the SqlClient stand-in's SQLite file.</summary>
    public class SqlServerTests
    {
        [Fact]
        public void MdbBecomesMdf()
        {
            using (var run = new ProgramRun())
            {
                // AssertFruitTables reads fruit.mdf with the plain SQLite helper and expects the
                // same five tables and row counts as the SQLite output.
                Assert.Equal(0, run.Run(run.CopySample("fruit.mdb"), "/format:mdf").ExitCode);
                AccessTests.AssertFruitTables(run.PathOf("fruit.mdf"));
            }
        }

        [Fact]
        public void MdfBecomesSqlite()
        {
            using (var run = new ProgramRun())
            {
                string mdf = run.PathOf("parts.mdf");
                DataSet ds = SQLiteConverterTests.PartsDataSet("parts");
                // Defaults on a table whose name has a space, and a fractional one under a decimal comma.
                ds.Tables["Order Lines"].Columns["Quantity"].DefaultValue = 1;
                ds.Tables["Parts"].Columns["Price"].DefaultValue = 0.5m;
                CultureInfo culture = CultureInfo.CurrentCulture;
                // The converter runs in this process, so this culture formats the 0.5 default.
                // SqlCommand.AddDefault evaluates SELECT (value) before rebuilding the table, so a
                // default that isn't valid SQL fails the convert right here.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    new SQLServerConverter(mdf, ds).convert();
                }
                finally
                {
                    // Restored in finally so a throwing convert doesn't leave later tests in the
                    // process under de-DE.
                    CultureInfo.CurrentCulture = culture;
                }
                // No /format is given, and parts.sqlite is expected beside the .mdf afterwards.
                Assert.Equal(0, run.Run(mdf).ExitCode);

                string sqlite = run.PathOf("parts.sqlite");
                DataTable parts = ProgramRun.Query(sqlite, "SELECT * FROM [Parts] ORDER BY Id");
                // ItemArray equality also compares types, so Id must come back as int, Price as
                // decimal and InStock as bool, not as long or string.
                Assert.Equal(new object[] { 1, "Bolt", 0.25m, new DateTime(2024, 1, 2, 3, 4, 5), true }, parts.Rows[0].ItemArray);
                Assert.Equal("Nut's", parts.Rows[1]["Name"]);
                Assert.Equal(DBNull.Value, parts.Rows[2]["Name"]);
                Assert.Equal(3, parts.Rows.Count);
                Assert.Equal(2, ProgramRun.Query(sqlite, "SELECT * FROM [Order Lines]").Rows.Count);
            }
        }

        [Fact]
        public void BothFormatsKeepEarlierOutputsAsOld()
        {
            using (var run = new ProgramRun())
            {
                string source = run.CopySample("fruit.mdb");
                // Both outputs come from one run, and their bytes are kept to compare with the
                // .old copies after the second run.
                Assert.Equal(0, run.Run(source, "/format:sqlite,mdf").ExitCode);
                byte[] sqlite = File.ReadAllBytes(run.PathOf("fruit.sqlite"));
                byte[] mdf = File.ReadAllBytes(run.PathOf("fruit.mdf"));
                // A log file beside the .mdf with known content, so the second run's handling of
                // it can be checked.
                File.WriteAllText(run.PathOf("fruit_log.ldf"), "log");

                // An unknown format name is ignored.
                Assert.Equal(0, run.Run(source, "/format:sqlite,xls,mdf").ExitCode);
                Assert.Equal(sqlite, File.ReadAllBytes(run.PathOf("fruit.sqlite.old")));
                Assert.Equal(mdf, File.ReadAllBytes(run.PathOf("fruit.mdf.old")));
                Assert.Equal("log", File.ReadAllText(run.PathOf("fruit_log.ldf.old")));
                Assert.False(File.Exists(run.PathOf("fruit_log.ldf")));
                AccessTests.AssertFruitTables(run.PathOf("fruit.sqlite"));
                AccessTests.AssertFruitTables(run.PathOf("fruit.mdf"));
            }
        }

        [Fact]
        public void SkipObsoleteLeavesOutObsoleteTablesAndRows()
        {
            // Obsolete data is marked by the zzzObsolete prefix in three places: a table name, a
            // Runs row's RunName, and a ProfileMasterTable row's TableName. The Runs row with
            // zzzObsoleteKept in TableName must survive, so for Runs only RunName counts.
            var ds = new DataSet("plant");
            ds.Tables.Add("zzzObsoleteParts").Columns.Add("Id", typeof(int));
            ds.Tables["zzzObsoleteParts"].Rows.Add(1);
            DataTable runs = ds.Tables.Add("Runs");
            runs.Columns.Add("RunName", typeof(string));
            runs.Columns.Add("TableName", typeof(string));
            runs.Rows.Add("zzzObsoleteRun", "A");
            runs.Rows.Add("Run 2", "zzzObsoleteKept");
            DataTable profiles = ds.Tables.Add("ProfileMasterTable");
            profiles.Columns.Add("TableName", typeof(string));
            profiles.Rows.Add("zzzObsoleteProfiles");
            profiles.Rows.Add("Profiles");

            using (var run = new ProgramRun())
            {
                string mdf = run.PathOf("plant.mdf");
                new SQLServerConverter(mdf, ds).convert();
                string sqlite = run.PathOf("plant.sqlite");

                // With /skipObsolete, the table and both marked rows are left out.
                Assert.Equal(0, run.Run(mdf, "/skipObsolete").ExitCode);
                Assert.Empty(ProgramRun.Query(sqlite, "SELECT * FROM sqlite_master WHERE name = 'zzzObsoleteParts'").Rows);
                Assert.Equal(new[] { "Run 2" }, ProgramRun.Query(sqlite, "SELECT RunName FROM Runs").Rows.Cast<DataRow>().Select(r => r[0]));
                Assert.Equal(new[] { "Profiles" }, ProgramRun.Query(sqlite, "SELECT TableName FROM ProfileMasterTable").Rows.Cast<DataRow>().Select(r => r[0]));

                // Rerunning without the switch on the same .mdf brings back the obsolete table and
                // every row.
                Assert.Equal(0, run.Run(mdf).ExitCode);
                Assert.Single(ProgramRun.Query(sqlite, "SELECT * FROM zzzObsoleteParts").Rows);
                Assert.Equal(2, ProgramRun.Query(sqlite, "SELECT * FROM Runs").Rows.Count);
                Assert.Equal(2, ProgramRun.Query(sqlite, "SELECT * FROM ProfileMasterTable").Rows.Count);
            }
        }

        [Fact]
        public void AddRelationsAddsKeysThatTheRowsMeetAndLogsTheOthers()
        {
            // Each InfoTableRelations row asks for a key from TableName.ColumnName to
            // ReferToTable.ReferToBindedColumn. PartId 1 and 2 exist in Parts.Id. Quantity 10 and
            // 5 match no Id among 1 to 3, so the second key must fail its WITH CHECK.
            DataSet ds = SQLiteConverterTests.PartsDataSet("relations");
            DataTable relations = ds.Tables.Add("InfoTableRelations");
            foreach (string column in new[] { "TypeProperty", "ReferToDb", "TableName", "ColumnName", "ReferToTable", "ReferToBindedColumn" })
                relations.Columns.Add(column, typeof(string));
            relations.Rows.Add("Relations", null, "Order Lines", "PartId", "[Parts]", "Id");
            relations.Rows.Add("Relations", null, "Order Lines", "Quantity", "Parts", "Id");

            using (var run = new ProgramRun())
            {
                string mdf = run.PathOf("relations.mdf");
                var converter = new SQLServerConverter(mdf, ds);
                converter.convert();
                TextWriter console = Console.Out;
                var output = new StringWriter();
                // addRelations reports failures on the console, so standard output is captured
                // here and restored in finally.
                Console.SetOut(output);
                try
                {
                    converter.addRelations();
                }
                finally
                {
                    Console.SetOut(console);
                }

                Assert.DoesNotContain("[PartId]", output.ToString());
                Assert.Contains("Exception:", output.ToString());
                // The reported statement still shows [dbo]. because SqlCommand.Rewrite strips it
                // only for execution.
                Assert.Contains("while executing statement <ALTER TABLE [dbo].[Order Lines] WITH CHECK ADD CONSTRAINT[FK_dbo.Order Lines_Quantity_dbo.Parts_Id] FOREIGN KEY([Quantity]) REFERENCES[dbo].[Parts] ([Id])>", output.ToString());
                // Read from the .mdf itself. RebuildTable committed the table with the PartId key.
                // For the Quantity key, the foreign key check threw before Commit, so that rebuild
                // was undone.
                string created = (string)ProgramRun.Query(mdf, "SELECT sql FROM sqlite_master WHERE name = 'Order Lines'").Rows[0][0];
                Assert.Contains("FOREIGN KEY([PartId]) REFERENCES[Parts] ([Id])", created);
                Assert.DoesNotContain("[Quantity]) REFERENCES", created);
            }
        }

        [Fact]
        public void CreateTableSqlRules()
        {
            var table = new DataTable("T");
            DataColumn id = table.Columns.Add("Id", typeof(int));
            id.AutoIncrement = true;
            id.AutoIncrementSeed = 5;
            id.AutoIncrementStep = 2;
            table.Columns.Add("Code", typeof(string)).MaxLength = 20;
            table.Columns["Code"].Unique = true;
            table.Columns["Code"].DefaultValue = "it's";
            table.Columns.Add("Memo", typeof(string));
            table.Columns.Add("Small", typeof(short)).AllowDBNull = false;
            table.Columns.Add("Big", typeof(long)).DefaultValue = 7L;
            table.Columns.Add("When", typeof(DateTime)).DefaultValue = new DateTime(2020, 1, 1);
            foreach (Type type in new[] { typeof(float), typeof(double), typeof(decimal), typeof(bool), typeof(byte), typeof(Guid) })
                table.Columns.Add(type.Name, type);
            table.PrimaryKey = new[] { id };

            // Seed 5 and step 2 give IDENTITY(5,2), and strings without MaxLength and Guid give
            // nvarchar(max). Defaults follow as separate ALTER TABLE statements named
            // DF_table_column, with it's written as 'it''s'. The expected text has no default
            // statement for the DateTime column.
            Assert.Equal("CREATE TABLE [T] (\n\t[Id] int IDENTITY(5,2) NOT NULL UNIQUE,\n\t[Code] nvarchar(20) UNIQUE,\n\t[Memo] nvarchar(max),"
                + "\n\t[Small] smallint NOT NULL,\n\t[Big] bigint,\n\t[When] datetime,\n\t[Single] real,\n\t[Double] float,\n\t[Decimal] decimal(18, 6),"
                + "\n\t[Boolean] bit,\n\t[Byte] tinyint,\n\t[Guid] nvarchar(max),\n\tCONSTRAINT [PK_T] PRIMARY KEY ([Id])\n);\n"
                + "\nALTER TABLE [T] ADD CONSTRAINT [DF_T_Code]  DEFAULT ('it''s') FOR [Code];\nALTER TABLE [T] ADD CONSTRAINT [DF_T_Big]  DEFAULT (7) FOR [Big];",
                SQLServerConverter.GetCreateTableSql(table));

            // A system database's name can't be taken, so an .mdf output renames the DataSet.
            var master = new DataSet("master");
            new SQLiteConverter("master.sqlite", master);
            Assert.Equal("master", master.DataSetName);
            // Only the constructor runs here, and the rename is made on the caller's DataSet
            // object itself.
            new SQLServerConverter("master.mdf", master);
            Assert.Equal("master_AS_database", master.DataSetName);
        }
    }
}
