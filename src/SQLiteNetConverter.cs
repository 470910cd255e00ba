/*
 * Writes tables into an SQLite file through System.Data.SQLite instead of ODBC, reusing the
 * inherited CREATE TABLE text and type mapping. Each createTable and importData call opens its own
 * connection to the target path and disposes it before returning.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace MdbConverter
{
    class SQLiteNetConverter : SQLiteConverter
    {
        #region public methods
        public SQLiteNetConverter(string _dbPath, DataSet _sourceDataset) : base(_dbPath, _sourceDataset) { }
        public override bool createDbFile()
        {
            // CreateFile creates an empty database file at the path, replacing any existing file.
            SQLiteConnection.CreateFile(DatabasePath);
            return true;
        }
        public override bool createTable(DataTable table)
        {
            string cmdString = buildCreateTableSql(table);
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DatabasePath))
            {
                conn.Open();
                SQLiteCommand cmdCreateTable = new SQLiteCommand(cmdString, conn);
                try
                {
                    cmdCreateTable.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Program.logMessage(String.Format("Exception:{0} while executing statement <{1}>", ex.Message, cmdString));
                    // Returning false after logging the statement makes convertTable skip the
                    // import for this table.
                    return false;
                }
            }
            return true;
        }
        public override void importData(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                row.SetAdded();
            }

            using (var conn = new SQLiteConnection("Data Source=" + DatabasePath))
            {
                conn.Open();

                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    using (SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter(String.Format("SELECT * FROM [{0}]", table.TableName), conn))
                    {
                        SQLiteCommandBuilder builder = new SQLiteCommandBuilder(dataAdapter);
                        builder.QuotePrefix = "[";
                        builder.QuoteSuffix = "]";

                        try
                        {
                            // When a row fails, the rows before it are already inserted and marked
                            // Unchanged, so the retry below sends only the rows still Added and
                            // skips any that fail again.
                            dataAdapter.Update(table);

                        }
                        catch (Exception ex)
                        {
                            Program.logMessage(String.Format("Error while updating table \"{0}\".Exception is {1}", table.TableName, ex.Message));
                            dataAdapter.ContinueUpdateOnError = true;
                            dataAdapter.Update(table);
                        }
                    }
                    // The commit follows both the first pass and any retry, so rows inserted by
                    // either pass are kept together.
                    transaction.Commit();
                }
            }
        }
        #endregion
    }
}
