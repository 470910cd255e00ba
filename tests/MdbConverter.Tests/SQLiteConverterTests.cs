/*
 * Tests the SQLite output. PartsDataSet builds a small two-table DataSet that SqlServerTests also
 * reuses. One fact writes that DataSet through SQLiteConverter into a temporary folder and reads
 * it back. The other pins the exact CREATE TABLE text produced for each column type.
 */
using System;
using System.Data;
using Xunit;

namespace MdbConverter.Tests
{
    public class SQLiteConverterTests
    {
        /// <summary>
        /// The rows cover an apostrophe, a null string, fractional decimals and both booleans, and
        /// the second table's name has a space. AcceptChanges leaves every row Unchanged before a
        /// caller uses the set.
        /// </summary>
        internal static DataSet PartsDataSet(string name)
        {
            var ds = new DataSet(name);
            DataTable parts = ds.Tables.Add("Parts");
            parts.Columns.Add("Id", typeof(int));
            parts.Columns.Add("Name", typeof(string)).MaxLength = 50;
            parts.Columns.Add("Price", typeof(decimal));
            parts.Columns.Add("Added", typeof(DateTime));
            parts.Columns.Add("InStock", typeof(bool));
            parts.PrimaryKey = new[] { parts.Columns["Id"] };
            parts.Rows.Add(1, "Bolt", 0.25m, new DateTime(2024, 1, 2, 3, 4, 5), true);
            parts.Rows.Add(2, "Nut's", 0.1m, new DateTime(2023, 12, 31), false);
            parts.Rows.Add(3, null, 12.5m, new DateTime(2020, 6, 1), true);

            DataTable orders = ds.Tables.Add("Order Lines");
            orders.Columns.Add("PartId", typeof(int));
            orders.Columns.Add("Quantity", typeof(int));
            orders.Rows.Add(1, 10);
            orders.Rows.Add(2, 5);
            ds.AcceptChanges();
            return ds;
        }

        [Fact]
        public void ConvertWritesTheDataSetThroughOdbc()
        {
            using (var run = new ProgramRun())
            {
                string path = run.PathOf("parts.sqlite");
                DataSet ds = PartsDataSet("parts");
                // A key column of an unmapped type, and a last row whose repeated key fails the insert.
                ds.Tables["Parts"].Columns.Add("Key", typeof(Guid));
                // With constraints off, a second row with Id 3 can be added even though Id is the
                // primary key.
                ds.EnforceConstraints = false;
                ds.Tables["Parts"].Rows.Add(3, "Washer", 1m, new DateTime(2021, 1, 1), true);
                ds.AcceptChanges();
                new SQLiteConverter(path, ds).convert();

                DataTable parts = ProgramRun.Query(path, "SELECT * FROM [Parts] ORDER BY Id");
                // Three rows, not four: the later Id 3 (Washer) fails its insert, while the null
                // Name in the third row shows the first Id 3 is kept. The Guid column doesn't stop
                // the write.
                Assert.Equal(3, parts.Rows.Count);
                Assert.Equal("Nut's", parts.Rows[1]["Name"]);
                Assert.Equal(DBNull.Value, parts.Rows[2]["Name"]);
                Assert.Equal(12.5m, Convert.ToDecimal(parts.Rows[2]["Price"]));
                // 10 + 5 = 15, and SQLite's SUM of integers reads back as a 64-bit value.
                Assert.Equal(15L, ProgramRun.Query(path, "SELECT SUM(Quantity) FROM [Order Lines]").Rows[0][0]);
            }
        }

        [Fact]
        public void CreateTableSqlRules()
        {
            var table = new DataTable("T");
            table.Columns.Add("Id", typeof(int)).AllowDBNull = false;
            table.Columns.Add("Code", typeof(string)).MaxLength = 20;
            table.Columns["Code"].Unique = true;
            table.Columns.Add("Memo", typeof(string)).MaxLength = 1000;
            table.Columns.Add("Small", typeof(short));
            table.Columns.Add("Big", typeof(long));
            table.Columns.Add("Byte", typeof(byte));
            table.Columns.Add("When", typeof(DateTime));
            table.Columns.Add("Single", typeof(float));
            table.Columns.Add("Double", typeof(double));
            table.Columns.Add("Money", typeof(decimal));
            table.Columns.Add("Flag", typeof(bool));
            table.PrimaryKey = new[] { table.Columns["Id"] };

            // The expected text must match character for character. The primary key column gets
            // NOT NULL UNIQUE and is repeated in PRIMARY KEY. MaxLength 20 gives TEXT(20) while
            // 1000 gives plain TEXT. The double space after TEXT(20) comes from an empty
            // nullability slot.
            Assert.Equal("CREATE TABLE [T] ([Id] INT NOT NULL UNIQUE,[Code] TEXT(20)  UNIQUE,[Memo] TEXT ,[Small] SMALLINT ,[Big] LONG ,"
                + "[Byte] BYTE ,[When] DATE ,[Single] REAL ,[Double] DOUBLE ,[Money] NUMERIC ,[Flag] BIT ,PRIMARY KEY([Id]))",
                new SQLiteConverter("t.sqlite", new DataSet()).buildCreateTableSql(table));
        }
    }
}
