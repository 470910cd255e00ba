/*
 * Writes tables into an SQLite file over ODBC. createDbFile writes the embedded empty database
 * bytes to the target path, createTable runs a CREATE TABLE built from the DataTable schema, and
 * importData inserts every row through a command-built data adapter inside a transaction. Both
 * table creation and import use the connection that ConnectionManager.Instance returns for the
 * target path. A failed bulk insert is rolled back and retried so that only the failing rows are
 * left out.
 */
using System;
using System.Data;
using System.IO;
using System.Data.Odbc;

namespace MdbConverter
{
    public class SQLiteConverter : DbConverter
    {
        #region  public methods
        public SQLiteConverter(string _dbPath, DataSet _sourceDataset) : base(_dbPath, _sourceDataset) { }
        public override bool createDbFile()
        {
            /*Since sqlite require the database file to exists we extract an empty sqlite database
            */
            byte[] empty = Properties.Resources.Empty;
            // WriteAllBytes replaces any file already at the path.
            File.WriteAllBytes(DatabasePath, empty);
            return true;
        }
        public override bool createTable(DataTable table)
        {
            string cmdString = buildCreateTableSql(table);
            OdbcCommand cmdCreateTable = new OdbcCommand(cmdString, ConnectionManager.Instance.getOpenConnection(DatabasePath));
            try
            {
                cmdCreateTable.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failed statement is logged together with its SQL and reported as false, so
                // convertTable skips importing this table.
                Program.logMessage(String.Format("Exception:{0} while executing statement <{1}>", ex.Message, cmdString));
                return false;
            }

            return true;
        }
        public override void importData(DataTable table)
        {
            //mark DataRows as Added so the adapter will insert them into the sqlite database
            foreach (DataRow row in table.Rows)
            {
                // Rows loaded from the source are Unchanged, which Update would skip; SetAdded
                // makes each one produce an INSERT.
                row.SetAdded();
            }
            var openConn = ConnectionManager.Instance.getOpenConnection(DatabasePath);

            using (OdbcDataAdapter dataAdapter = new OdbcDataAdapter(String.Format("SELECT * FROM [{0}]", table.TableName), openConn))
            {
                OdbcCommandBuilder builder = new OdbcCommandBuilder(dataAdapter);
                // Bracket quoting in the generated INSERT keeps column names that contain spaces
                // or reserved words valid, matching the brackets in the SELECT.
                builder.QuotePrefix = "[";
                builder.QuoteSuffix = "]";

                // The builder derives the INSERT from the schema of the SELECT, so the table must
                // already exist.
                dataAdapter.InsertCommand = builder.GetInsertCommand();
                var transaction = openConn.BeginTransaction();
                dataAdapter.InsertCommand.Transaction = transaction;

                try
                {
                    //Update the destination DataTable using the sqlite dataadapter
                    dataAdapter.Update(table);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // The rollback took back the rows that the first pass inserted and marked
                    // Unchanged, so they are marked Added again for the retry.
                    foreach (DataRow row in table.Rows)
                    {
                        if (row.RowState == DataRowState.Unchanged) row.SetAdded();
                    }
                    //probably foreign key constraint voiolation
                    // let's now try to insert the rows one by one
                    // the violateing rows will be ignored
                    Program.logMessage(String.Format("Error while updating table \"{0}\".Exception is {1}", table.TableName, ex.Message));
                    // With ContinueUpdateOnError, a failing row gets its RowError set and stays
                    // Added while the other rows are inserted, instead of the whole call throwing.
                    dataAdapter.ContinueUpdateOnError = true;
                    dataAdapter.Update(table);
                }
            }
        }
        public string buildCreateTableSql(DataTable table)
        {
            string sqlsc = "";

            for (int i = 0; i < table.Columns.Count; i++)
            {
                DataColumn dc = table.Columns[i];
                sqlsc += "[" + dc.ColumnName + "] ";
                sqlsc += SQLGetType(dc) + " ";

                if (dc.AllowDBNull == false) sqlsc += "NOT NULL";

                if (dc.Unique == true) sqlsc += " UNIQUE";

                sqlsc += ",";
            }
            sqlsc = sqlsc.TrimEnd(new Char[] { ',' });

            if (table.PrimaryKey.Length > 0)
            {
                sqlsc += ",PRIMARY KEY(";
                foreach (DataColumn dc in table.PrimaryKey)
                {
                    sqlsc += "[" + dc.ColumnName + "],";
                }
                sqlsc = sqlsc.TrimEnd(new Char[] { ',' });
                sqlsc += ")";
            }
            // Example: a table People with Id (Int32, auto-increment, not null, unique) and Name
            // (String, MaxLength 50), keyed on Id, gives CREATE TABLE [People] ([Id] INTEGER NOT
            // NULL UNIQUE,[Name] TEXT(50) ,PRIMARY KEY([Id])).
            return String.Format("CREATE TABLE [{0}] ({1})", table.TableName, sqlsc);
        }
        string SQLGetType(DataColumn col)
        {
            string ret;
            switch (col.DataType.ToString())
            {
                case "System.String": 
                    // Any MaxLength below 256 goes into the type, including the -1 a DataColumn
                    // reports when it has no limit; for example, 50 gives TEXT(50), and 256 or
                    // more gives plain TEXT.
                    if (col.MaxLength < 256)  ret = "TEXT(" + col.MaxLength + ")" ; else ret= "TEXT"; 
                    break;
                case "System.Byte":
                    ret = "BYTE";
                    break;
                case "System.Int16":
                case "System.SByte":
                    ret = ("SMALLINT");
                    break;
                case "System.Int32":
                case "System.UInt16":
                    // An auto-increment column of these types is typed INTEGER; any other column
                    // of these types is typed INT.
                    ret = (col.AutoIncrement ? "INTEGER" : "INT");
                    break;
                case "System.Int64":
                case "System.UInt32":
                    ret = "LONG";
                    break;
                case "System.DateTime":
                    ret = "DATE";
                    break;
                case "System.Single":
                    ret = ("REAL");
                    break;
                case "System.Double":
                    ret = ("DOUBLE");
                    break;
                case "System.Decimal":
                    ret = "NUMERIC";
                    break;
                case "System.Boolean":
                    ret = ("BIT");
                    break;
                default:
                    // An unmapped type keeps its short name, for example "Guid" or "Byte[]".
                    ret = col.DataType.Name;
                    break;
            }
            return ret;
        }
        public override void addRelations()
        {
            // Nothing is created, and the message goes only to the console, not to the log file.
            Console.WriteLine("Foreign key constraint are not created because SQLite doesn't " +
                               "support the ADD CONSTRAINT variant of the ALTER TABLE command");
        }
        /// <summary>
        /// Does nothing for SQLite files.
        /// </summary>
        public override void detachDatabase(){} 
        #endregion
    }
}
